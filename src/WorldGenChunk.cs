/// <summary>
/// One slice of columns, start_x up to end_x, of the world being generated.
/// </summary>
public abstract class WorldGenChunk {
  protected World _w;
  protected WorldGen _p;
  public int start_x;
  public int end_x;
  public bool generated = false;

  public WorldGenChunk(World w, WorldGen p, int start, int end) {
    _w = w;
    _p = p;
    start_x = start;
    end_x = end;
  }

  public abstract void Generate();
}
