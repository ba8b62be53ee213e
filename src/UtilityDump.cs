using UnityEngine;

public static class UtilityDump {
  /// <summary>
  /// A colour from 0xAARRGGBB.
  /// </summary>
  public static Color ARGBToColor(uint argb) {
    return new Color(((argb >> 16) & 0xFF) / 255f, ((argb >> 8) & 0xFF) / 255f, (argb & 0xFF) / 255f, (argb >> 24) / 255f);
  }
}
