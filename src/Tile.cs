using System.Collections;
using UnityEngine;

/// <summary>
/// The visual of one block, standing on the planet's surface.
/// </summary>
public class Tile : MonoBehaviour {
  public float m_bounceTime = 0.2f;
  public float m_bounceHeight = 0.4f;

  private float m_bounceTimer = 0.0f;

  /// <summary>
  /// Places the tile at radius worldRadius + y, angle da clockwise from the top, turned to stand on
  /// the surface.
  /// </summary>
  public void TransformToUniverse(float worldRadius, int x, int y, float da) {
    float r = worldRadius + y;
    transform.localPosition = new Vector3(r * Mathf.Sin(da), r * Mathf.Cos(da), transform.localPosition.z);
    transform.localRotation = Quaternion.Euler(0, 0, -da * Mathf.Rad2Deg);
  }

  /// <summary>
  /// A bump while bouncing restarts the bounce from where it is.
  /// </summary>
  public void TriggerBounce() {
    bool idle = m_bounceTimer <= 0.0f;
    m_bounceTimer = m_bounceTime;
    if (idle) {
      StartCoroutine(Bounce());
    }
  }

  private IEnumerator Bounce() {
    Vector3 basePosition = transform.localPosition;
    while (m_bounceTimer > 0.0f) {
      m_bounceTimer -= Time.deltaTime;
      // Out and back along the tile's up: the offset is 0 again when the timer runs out.
      float height = Mathf.Sin(Mathf.Max(m_bounceTimer, 0.0f) / m_bounceTime * Mathf.PI) * m_bounceHeight;
      transform.localPosition = basePosition + transform.localRotation * Vector3.up * height;
      yield return null;
    }
  }
}
