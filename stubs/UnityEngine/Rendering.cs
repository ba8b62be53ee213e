// Stand-in for the Unity engine: renderers, materials, meshes, animators, particles, the camera
// and textures. Nothing is drawn; each keeps what the game sets on it.
using System.Collections.Generic;
using System.IO;
using StbImageSharp;

namespace UnityEngine {
  public class Material : Object {
    readonly Dictionary<string, Color> colours = new Dictionary<string, Color>();
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();

    public Material(string name) { this.name = name; }

    public Material(Material source) {
      name = source.name;
      colours = new Dictionary<string, Color>(source.colours);
      floats = new Dictionary<string, float>(source.floats);
    }

    public void SetColor(string property, Color colour) { colours[property] = colour; }
    public void SetFloat(string property, float value) { floats[property] = value; }
  }

  public class Renderer : Component {
    public bool enabled = true;
    public Material sharedMaterial = new Material("Default");
    Renderer owner;

    // The renderer's own copy of the shared material, made on first use.
    public Material material {
      get {
        if (owner != this) {
          sharedMaterial = new Material(sharedMaterial);
          owner = this;
        }
        return sharedMaterial;
      }
      set {
        sharedMaterial = value;
        owner = null;
      }
    }
  }

  public class MeshRenderer : Renderer {
  }

  public class SpriteRenderer : Renderer {
    public bool flipX;
  }

  public class Mesh : Object {
    public Vector3[] vertices;
    public int[] triangles;
    public Color[] colors;
  }

  public class MeshFilter : Component {
    public Mesh mesh;
  }

  public class Animator : Behaviour {
    readonly HashSet<string> triggers = new HashSet<string>();
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();

    public void SetTrigger(string name) { triggers.Add(name); }
    public void ResetTrigger(string name) { triggers.Remove(name); }
    public void SetFloat(string name, float value) { floats[name] = value; }
  }

  public class ParticleSystem : Component {
    public bool isPlaying { get; private set; }
    public float emissionRate;

    public void Play() { isPlaying = true; }
    public void Stop() { isPlaying = false; }
  }

  public class Camera : Behaviour {
    public float orthographicSize = 5;

    // The scene's first active camera.
    public static Camera main {
      get {
        foreach (GameObject go in Scene.objects) {
          Camera c = go.InScene && go.activeInHierarchy ? go.GetComponent<Camera>() : null;
          if (c != null && c.enabled) return c;
        }
        return null;
      }
    }
  }

  // Editor drawing: does nothing outside the editor.
  public static class Gizmos {
    public static Color color { get; set; }
    public static void DrawWireSphere(Vector3 center, float radius) {}
    public static void DrawWireCube(Vector3 center, Vector3 size) {}
  }

  public class Texture2D : Object {
    readonly byte[] rgba;
    public int width { get; }
    public int height { get; }

    internal Texture2D(ImageResult image) {
      rgba = image.Data;
      width = image.Width;
      height = image.Height;
    }

    // y = 0 is the bottom row, as in the engine.
    public Color GetPixel(int x, int y) {
      int i = ((height - 1 - y) * width + x) * 4;
      return new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);
    }
  }

  public static class Resources {
    // A texture read from Resources/<path>.png beside the program.
    public static Object Load(string path) {
      string file = Path.Combine(System.AppContext.BaseDirectory, "Resources", path + ".png");
      if (!File.Exists(file)) return null;
      return new Texture2D(ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlueAlpha)) { name = path };
    }
  }
}

namespace UnityStandardAssets.ImageEffects {
  // An image effect: a behaviour that draws nothing here.
  public class MotionBlur : UnityEngine.MonoBehaviour {
  }
}
