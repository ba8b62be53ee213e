using System.Collections.Generic;

/// <summary>
/// A pair whose hash is the same in every run and spreads nearby pairs over all 32 bits, so it
/// can seed a planet.
/// </summary>
public struct Pair<A, B> {
  public A a;
  public B b;

  public Pair(A a, B b) {
    this.a = a;
    this.b = b;
  }

  public override int GetHashCode() {
    unchecked {
      // FNV-1a over both halves, then a finaliser so every input bit reaches every output bit.
      uint h = 2166136261u;
      h = (h ^ (uint)EqualityComparer<A>.Default.GetHashCode(a)) * 16777619u;
      h = (h ^ (uint)EqualityComparer<B>.Default.GetHashCode(b)) * 16777619u;
      h = (h ^ (h >> 16)) * 0x85EBCA6Bu;
      h = (h ^ (h >> 13)) * 0xC2B2AE35u;
      return (int)(h ^ (h >> 16));
    }
  }
}
