using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a message on its Text a few characters a frame, starting over each time it becomes
/// visible, and fades its CanvasGroup in and out.
/// </summary>
public class TextTyper : MonoBehaviour {
  public float m_charactersPerSecond = 100.0f;
  public float m_fadeTime = 0.25f;

  private string m_message = string.Empty;
  private float m_typed = 0.0f;
  private bool m_visible = false;

  public void SetText(string message) {
    m_message = message;
  }

  /// <summary>
  /// With anims the CanvasGroup fades over m_fadeTime; without, it is set at once.
  /// </summary>
  public void SetVisible(bool visible, bool anims) {
    if (visible && !m_visible) {
      m_typed = 0.0f;
    }
    m_visible = visible;

    if (!anims) {
      GetComponent<CanvasGroup>().alpha = visible ? 1.0f : 0.0f;
    }
  }

  private void Update() {
    CanvasGroup group = GetComponent<CanvasGroup>();
    group.alpha = Mathf.MoveTowards(group.alpha, m_visible ? 1.0f : 0.0f, Time.deltaTime / m_fadeTime);

    m_typed += Time.deltaTime * m_charactersPerSecond;
    GetComponent<Text>().text = m_message.Substring(0, Mathf.Min(m_message.Length, (int)m_typed));
  }
}
