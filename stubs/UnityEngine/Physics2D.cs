// Stand-in for the Unity engine: 2D box colliders and axis-aligned box queries over the scene's
// active colliders. Touching edges don't count as overlap.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
  public class Collider2D : Behaviour {
  }

  public class BoxCollider2D : Collider2D {
    public Vector2 size = new Vector2(1, 1);
  }

  public struct RaycastHit2D {
    public Collider2D collider;
    public Vector2 centroid;
    public Vector2 normal;
    public float distance;
  }

  public static class LayerMask {
    // The project's layer names, index = layer; the host sets them.
    public static string[] names = { "Default" };

    public static int GetMask(params string[] layerNames) {
      int mask = 0;
      foreach (string n in layerNames) {
        int i = Array.IndexOf(names, n);
        if (i >= 0) mask |= 1 << i;
      }
      return mask;
    }
  }

  public static class Physics2D {
    // Overlaps closer than this count as touching, as the engine's contact skin does.
    const float Skin = 1e-4f;

    // The active colliders on the mask whose box meets the area from lo to hi, with centre and half size.
    static List<(BoxCollider2D box, Vector2 centre, Vector2 half)> Boxes(int layerMask, Vector2 lo, Vector2 hi) {
      var boxes = new List<(BoxCollider2D, Vector2, Vector2)>();
      foreach (BoxCollider2D box in Scene.colliders) {
        GameObject go = box.gameObject;
        if ((layerMask & (1 << go.layer)) == 0 || !box.enabled) continue;
        Vector2 c = box.transform.position;
        Vector3 scale = box.transform.lossyScale;
        Vector2 half = new Vector2(box.size.x * Math.Abs(scale.x), box.size.y * Math.Abs(scale.y)) * 0.5f;
        if (c.x + half.x < lo.x || c.x - half.x > hi.x || c.y + half.y < lo.y || c.y - half.y > hi.y) continue;
        if (go.InScene && go.activeInHierarchy) boxes.Add((box, c, half));
      }
      return boxes;
    }

    public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask) {
      var hits = new List<Collider2D>();
      foreach (var b in Boxes(layerMask, point - size * 0.5f, point + size * 0.5f)) {
        Vector2 d = point - b.centre;
        if (Math.Abs(d.x) < b.half.x + size.x / 2 - Skin && Math.Abs(d.y) < b.half.y + size.y / 2 - Skin) hits.Add(b.box);
      }
      return hits.ToArray();
    }

    // Sweeps the box from origin along direction; a collider is hit where the box moves into it.
    public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask) {
      var hits = new List<RaycastHit2D>();
      float[] dir = { direction.x, direction.y };
      Vector2 end = origin + direction * distance;
      Vector2 lo = new Vector2(Math.Min(origin.x, end.x), Math.Min(origin.y, end.y)) - size * 0.5f;
      Vector2 hi = new Vector2(Math.Max(origin.x, end.x), Math.Max(origin.y, end.y)) + size * 0.5f;
      foreach (var b in Boxes(layerMask, lo, hi)) {
        Vector2 rel = origin - b.centre;
        float[] o = { rel.x, rel.y };
        float[] h = { b.half.x + size.x / 2, b.half.y + size.y / 2 };
        RaycastHit2D hit = new RaycastHit2D { collider = b.box, centroid = origin, normal = direction * -1 };
        if (Math.Abs(o[0]) < h[0] - Skin && Math.Abs(o[1]) < h[1] - Skin) {
          hits.Add(hit);
          continue;
        }
        float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
        bool miss = false;
        for (int a = 0; a < 2; a++) {
          if (dir[a] == 0) {
            miss |= Math.Abs(o[a]) >= h[a] - Skin;
            continue;
          }
          float near = (-Math.Sign(dir[a]) * h[a] - o[a]) / dir[a];
          exit = Math.Min(exit, (Math.Sign(dir[a]) * h[a] - o[a]) / dir[a]);
          if (near > enter) {
            enter = near;
            hit.normal = a == 0 ? new Vector2(-Math.Sign(dir[a]), 0) : new Vector2(0, -Math.Sign(dir[a]));
          }
        }
        if (miss || enter < -Skin || enter > distance || enter >= exit) continue;
        hit.distance = Math.Max(enter, 0);
        hit.centroid = origin + direction * hit.distance;
        hits.Add(hit);
      }
      return hits.OrderBy(hit => hit.distance).ToArray();
    }

    public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance, int layerMask) {
      return BoxCastAll(origin, size, angle, direction, distance, layerMask).FirstOrDefault();
    }
  }
}
