// Stand-in for the Unity engine: audio. Clips are blank placeholders with names; the speaker is
// the console.
using System;

namespace UnityEngine {
  public class AudioClip : Object {
    public AudioClip(string name) { this.name = name; }
  }

  public class AudioSource : Behaviour {
    public AudioClip clip;
    public bool loop;
    public bool isPlaying { get; private set; }

    public void Play() {
      isPlaying = true;
      Console.WriteLine("sound: " + clip.name);
    }

    public void Stop() {
      if (isPlaying) Console.WriteLine("sound: stop");
      isPlaying = false;
    }

    public void PlayOneShot(AudioClip oneShot) { Console.WriteLine("sound: " + oneShot.name); }
  }
}
