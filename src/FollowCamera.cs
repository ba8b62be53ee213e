using UnityEngine;

/// <summary>
/// Keeps the camera over the ship, leading ahead along its heading while there is input and
/// further while boosting. The camera keeps its own z and rotation.
/// </summary>
public class FollowCamera : MonoBehaviour {
  public Transform m_target;
  public float m_lead = 3.0f;
  public float m_boostLead = 8.0f;
  public float m_leadSpeed = 2.0f;

  public bool Boosting { get; set; }
  public bool HasInput { get; set; }

  private float m_currentLead = 0.0f;

  private void LateUpdate() {
    float lead = HasInput ? (Boosting ? m_boostLead : m_lead) : 0.0f;
    m_currentLead = Mathf.Lerp(m_currentLead, lead, Time.deltaTime * m_leadSpeed);

    Vector3 p = m_target.position + m_target.up * m_currentLead;
    transform.position = new Vector3(p.x, p.y, transform.position.z);
  }
}
