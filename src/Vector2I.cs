/// <summary>
/// An integer cell of the universe.
/// </summary>
public struct Vector2I {
  public int x;
  public int y;

  public Vector2I(int x, int y) {
    this.x = x;
    this.y = y;
  }

  public static Vector2I operator +(Vector2I a, Vector2I b) {
    return new Vector2I(a.x + b.x, a.y + b.y);
  }

  public static Vector2I operator -(Vector2I a, Vector2I b) {
    return new Vector2I(a.x - b.x, a.y - b.y);
  }

  public override bool Equals(object obj) {
    return obj is Vector2I other && other.x == x && other.y == y;
  }

  /// <summary>
  /// The same in every run: it names the planet of this cell.
  /// </summary>
  public override int GetHashCode() {
    return new Pair<int, int>(x, y).GetHashCode();
  }

  public override string ToString() {
    return string.Format("({0}, {1})", x, y);
  }
}
