using UnityEngine;

/// <summary>
/// Loops one piece of music at a time on its AudioSource: the ship's rumble, the warp music, or a
/// world's track.
/// </summary>
public class MusicManager : MonoBehaviour {
  public static MusicManager Instance { get; private set; }

  public AudioClip m_rumble;
  public AudioClip m_space;
  public AudioClip[] m_tracks;

  private void Awake() {
    Instance = this;
  }

  public void PlayRumble() {
    Play(m_rumble);
  }

  public void PlaySpace() {
    Play(m_space);
  }

  /// <summary>
  /// The seed picks the track, so a world always plays the same one.
  /// </summary>
  public void PlayRandom(int seed) {
    Play(m_tracks[seed % m_tracks.Length]);
  }

  public void Stop() {
    GetComponent<AudioSource>().Stop();
  }

  private void Play(AudioClip clip) {
    AudioSource source = GetComponent<AudioSource>();
    source.clip = clip;
    source.loop = true;
    source.Play();
  }
}
