// Stand-in for the Unity engine: vectors, quaternions, colours, Mathf and Random, doing the engine's maths plainly.
using System;

namespace UnityEngine {
  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero { get { return new Vector2(0, 0); } }
    public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }
    public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
    public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
    public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
    public static bool operator ==(Vector2 a, Vector2 b) { Vector2 d = a - b; return d.x * d.x + d.y * d.y < 1e-10f; }
    public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
    public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }
    public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    public override string ToString() { return string.Format("({0:F2}, {1:F2})", x, y); }
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
    public static Vector3 one { get { return new Vector3(1, 1, 1); } }
    public static Vector3 up { get { return new Vector3(0, 1, 0); } }
    public float magnitude { get { return (float)Math.Sqrt(Dot(this, this)); } }
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1 / m) : zero; } }
    public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * Mathf.Clamp01(t); }
    public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
    public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
    public override string ToString() { return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z); }
  }

  public struct Vector4 {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static float Distance(Vector4 a, Vector4 b) {
      float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z, dw = a.w - b.w;
      return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz + dw * dw);
    }
  }

  public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

    // Angles in degrees, applied z, then x, then y, as in the engine.
    public static Quaternion Euler(float x, float y, float z) {
      return Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
    }

    static Quaternion Axis(float ax, float ay, float az, float degrees) {
      float h = degrees * Mathf.Deg2Rad * 0.5f, s = (float)Math.Sin(h);
      return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(h));
    }

    public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

    /// <summary>
    /// Unity's Quaternion.Angle returns 0 when the absolute dot product is above 1 - 1e-6, so
    /// nearly equal rotations count as equal. This stub has no such cutoff: those pairs give a
    /// small nonzero angle from Acos, and RotateTowards returns its target at once only when the
    /// angle is exactly 0 or within maxDegreesDelta.
    /// </summary>
    public static float Angle(Quaternion a, Quaternion b) {
      float dot = Math.Min(Math.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
      return (float)(2 * Math.Acos(dot)) * Mathf.Rad2Deg;
    }

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) {
      float angle = Angle(from, to);
      if (angle <= maxDegreesDelta || angle == 0) return to;
      return Slerp(from, to, maxDegreesDelta / angle);
    }

    static Quaternion Slerp(Quaternion a, Quaternion b, float t) {
      float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
      if (dot < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
      double theta = Math.Acos(Math.Min(dot, 1f)), s = Math.Sin(theta);
      float wa = (float)(Math.Sin((1 - t) * theta) / s), wb = (float)(Math.Sin(t * theta) / s);
      return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) {
      return new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static Vector3 operator *(Quaternion q, Vector3 v) {
      // v + 2w(u x v) + 2u x (u x v), with u the vector part of q
      float cx = q.y * v.z - q.z * v.y, cy = q.z * v.x - q.x * v.z, cz = q.x * v.y - q.y * v.x;
      float dx = q.y * cz - q.z * cy, dy = q.z * cx - q.x * cz, dz = q.x * cy - q.y * cx;
      return new Vector3(v.x + 2 * (q.w * cx + dx), v.y + 2 * (q.w * cy + dy), v.z + 2 * (q.w * cz + dz));
    }
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white { get { return new Color(1, 1, 1); } }
    public static Color black { get { return new Color(0, 0, 0); } }
    public static Color red { get { return new Color(1, 0, 0); } }
    public static Color green { get { return new Color(0, 1, 0); } }
    public static Color blue { get { return new Color(0, 0, 1); } }
    public static Color yellow { get { return new Color(1, 0.92f, 0.016f); } }
    public static Color Lerp(Color a, Color b, float t) {
      t = Mathf.Clamp01(t);
      return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
    public static implicit operator Vector4(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }
  }

  public static class Mathf {
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;
    public static float Abs(float f) { return Math.Abs(f); }
    public static int Abs(int i) { return Math.Abs(i); }
    public static float Max(float a, float b) { return a > b ? a : b; }
    public static int Max(int a, int b) { return a > b ? a : b; }
    public static float Min(float a, float b) { return a < b ? a : b; }
    public static int Min(int a, int b) { return a < b ? a : b; }
    public static float Sign(float f) { return f >= 0 ? 1 : -1; }
    public static int FloorToInt(float f) { return (int)Math.Floor(f); }
    public static float Clamp01(float f) { return f < 0 ? 0 : f > 1 ? 1 : f; }
    public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
    public static float MoveTowards(float current, float target, float maxDelta) {
      return Math.Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    }
    public static float Sin(float f) { return (float)Math.Sin(f); }
    public static float Cos(float f) { return (float)Math.Cos(f); }
    public static float Acos(float f) { return (float)Math.Acos(f); }
    public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }

    // Gradient noise: each lattice point gets one of eight unit gradients from a hash of its
    // coordinates; the result is 0.5 at lattice points and stays within 0..1.
    public static float PerlinNoise(float x, float y) {
      int xi = FloorToInt(x), yi = FloorToInt(y);
      float fx = x - xi, fy = y - yi;
      float u = fx * fx * fx * (fx * (fx * 6 - 15) + 10), v = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
      float bottom = Lerp(Gradient(xi, yi, fx, fy), Gradient(xi + 1, yi, fx - 1, fy), u);
      float top = Lerp(Gradient(xi, yi + 1, fx, fy - 1), Gradient(xi + 1, yi + 1, fx - 1, fy - 1), u);
      return 0.5f + Lerp(bottom, top, v) * 0.70710678f;
    }

    static float Gradient(int x, int y, float dx, float dy) {
      uint h = unchecked((uint)(x * 73856093) ^ (uint)(y * 19349663));
      h = unchecked((h ^ (h >> 13)) * 0x5bd1e995u);
      float angle = ((h ^ (h >> 15)) & 7) * PI / 4;
      return dx * Cos(angle) + dy * Sin(angle);
    }
  }

  public static class Random {
    public struct State {
      internal uint s0, s1, s2, s3;
    }

    static State s;

    // The first state comes from the clock; InitState makes every later draw repeatable.
    static Random() { InitState(Environment.TickCount); }

    /// <summary>
    /// This stub's Random.state can only be read, unlike Unity, whose Random.state also has a
    /// setter that restores a saved generator state.
    /// </summary>
    public static State state { get { return s; } }

    public static void InitState(int seed) {
      uint z = unchecked((uint)seed);
      s.s0 = z = Mix(z); s.s1 = z = Mix(z); s.s2 = z = Mix(z); s.s3 = Mix(z) | 1;
    }

    static uint Mix(uint z) {
      unchecked {
        z += 0x9E3779B9u;
        z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
        z = (z ^ (z >> 13)) * 0xC2B2AE35u;
        return z ^ (z >> 16);
      }
    }

    // xorshift128
    static uint Next() {
      uint t = s.s0 ^ (s.s0 << 11);
      s.s0 = s.s1; s.s1 = s.s2; s.s2 = s.s3;
      s.s3 = s.s3 ^ (s.s3 >> 19) ^ t ^ (t >> 8);
      return s.s3;
    }

    // 0..1, both ends included
    public static float value { get { return (Next() & 0xFFFFFF) / (float)0xFFFFFF; } }

    public static int Range(int min, int max) { return min >= max ? min : min + (int)(Next() % (uint)(max - min)); }

    public static float Range(float min, float max) { return min + (max - min) * value; }

    // Hue, saturation and value each drawn in 0..1, alpha 1.
    public static Color ColorHSV() {
      float h = value * 6, sat = value, v = value;
      int sector = (int)h % 6;
      float f = h - (int)h, p = v * (1 - sat), q = v * (1 - sat * f), t = v * (1 - sat * (1 - f));
      switch (sector) {
        case 0: return new Color(v, t, p);
        case 1: return new Color(q, v, p);
        case 2: return new Color(p, v, t);
        case 3: return new Color(p, q, v);
        case 4: return new Color(t, p, v);
        default: return new Color(v, p, q);
      }
    }
  }
}
