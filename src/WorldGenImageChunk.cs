/*
 * Stamps a hand-drawn bitmap cell onto a span of world columns instead of generating it
 * procedurally. Generate picks one registered or override cell, reads its pixels row by row and
 * matches each pixel to the nearest colour in BlockLUT. Most matches set a tile type and
 * background flag, while object entries add coins or goombas or set the spawn point.
 * SetupAllPossibilities must fill the static registry before SelectCandidates can return anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldGenImageChunk : WorldGenChunk
{
	public const int CHUNK_WIDTH = 32;
	public const int CHUNK_HEIGHT = 16;

	List<ImageChunkParams> _override_possibilities;

	public WorldGenImageChunk(World w, WorldGen p, int start, int end, List<ImageChunkParams> override_possibilities = null):base(w,p,start,end)
	{
		_override_possibilities = override_possibilities;
	}

	/// <summary>
	/// Maps one reference colour either to a tile type t with a background flag, or, when t is -1,
	/// to a named object in obj.
	/// </summary>
	private struct _LUTEntry
	{
	    public Color c;
		public int t;
	    public bool bg;
		public string obj;
	    public _LUTEntry(Color _c, int _t, bool _bg, string _o)
	    {
	        this.c = _c; this.t = _t; this.obj = _o; this.bg = _bg;
	    }
	}

	static Color C_AIR = UtilityDump.ARGBToColor(0xff000000);
	static Color C_AIR_NOTE = UtilityDump.ARGBToColor(0xff111516);
	static Color C_DIRT = UtilityDump.ARGBToColor(0xff9d6643);
	static Color C_BLOCK = UtilityDump.ARGBToColor(0xffbf9375);
	static Color C_BRICK = UtilityDump.ARGBToColor(0xff4f2b19);
	static Color C_QBLOCK = UtilityDump.ARGBToColor(0xfff0e292);
	static Color C_BR_COIN = UtilityDump.ARGBToColor(0xFF9F8655);
	static Color C_BG_DIRT = UtilityDump.ARGBToColor(0xFF4F3322);
	static Color C_BG_BLOCK = UtilityDump.ARGBToColor(0xFF604A3B);
	static Color C_BG_BRICK = UtilityDump.ARGBToColor(0xFF28160D);
	static Color C_BG_QBLOCK = UtilityDump.ARGBToColor(0xFF787149);
	static Color C_COIN = UtilityDump.ARGBToColor(0xffffaa00);
	static Color C_GOOMBA = UtilityDump.ARGBToColor(0xffff0000);
	static Color C_SPAWN = UtilityDump.ARGBToColor(0xffff00ff);

	static Color C_DECOR1 = UtilityDump.ARGBToColor(0xff0000ff);
	static Color C_DECOR2 = UtilityDump.ARGBToColor(0xff0040ff);
	static Color C_DECOR3 = UtilityDump.ARGBToColor(0xff0080ff);
	static Color C_DECOR4 = UtilityDump.ARGBToColor(0xff00c0ff);
	static Color C_DECOR5 = UtilityDump.ARGBToColor(0xff00ffff);

	static Color C_DECOR6 = UtilityDump.ARGBToColor(0xff00ff80);

	/// <summary>
	/// Generate scans this table in order, so when two entries are equally close the earlier one
	/// wins.
	/// </summary>
	static _LUTEntry[] BlockLUT = new _LUTEntry[]
	{
		new _LUTEntry(C_AIR, 0, false, string.Empty),
		new _LUTEntry(C_AIR_NOTE, 0, false, string.Empty),
		new _LUTEntry(C_DIRT, 1, false, string.Empty),
		new _LUTEntry(C_BLOCK, 2, false, string.Empty),
		new _LUTEntry(C_BRICK, 3, false, string.Empty),
		new _LUTEntry(C_QBLOCK, 4, false, string.Empty),
		new _LUTEntry(C_BR_COIN, 5, false, string.Empty),
		new _LUTEntry(C_BG_DIRT, 1, true, string.Empty),
		new _LUTEntry(C_BG_BLOCK, 2, true, string.Empty),
		new _LUTEntry(C_BG_BRICK, 3, true, string.Empty),
		new _LUTEntry(C_BG_QBLOCK, 4, true, string.Empty),
		new _LUTEntry(C_COIN, -1, false, "coin"),
		new _LUTEntry(C_GOOMBA, -1, false, "goomba"),
		new _LUTEntry(C_SPAWN, -1, false, "spawn"),
		// decoration colors
		new _LUTEntry(C_DECOR1, 64, false, string.Empty),
		new _LUTEntry(C_DECOR2, 65, false, string.Empty),
		new _LUTEntry(C_DECOR3, 66, false, string.Empty),
		new _LUTEntry(C_DECOR4, 67, false, string.Empty),
		new _LUTEntry(C_DECOR5, 68, false, string.Empty),
		new _LUTEntry(C_DECOR6, 69, false, string.Empty)
	};

	public override void Generate()
	{
		// A chunk-sized cell of a bitmap replaces generation
		// of that chunk.
		List<ImageChunkParams> candidates = _override_possibilities;
		if(candidates == null)
		{ // Since no overriding possibilities, just use the base candidates.
			candidates = SelectCandidates(_p.area_type, _p.difficulty);
		}
		// With no candidates the chunk is left untouched and generated stays false.
		if(candidates.Count == 0)
		{
			return;
		}

		ImageChunkParams pa = candidates[UnityEngine.Random.Range(0,candidates.Count)];

		// We've got our chunk!

		// Flip horizontally some of the time
		bool flip = UnityEngine.Random.Range(0,100) < 50;

		Texture2D t = pa.t;
		int tw = t.width;
		int th = t.height;

		int chunk_width = end_x - start_x;

        // Splits the texture into a grid of 32x16 cells, and the cell number picks one cell in
        // row-major order. For a 128x32 texture, grid_width is 4 and grid_height is 2, so cell 5
        // gives cell_x = 1*32 = 32 and cell_y = (5/4 % 2)*16 = 16.
        int grid_width = Mathf.Max(1, tw / CHUNK_WIDTH);
        int grid_height = Mathf.Max(1, th / CHUNK_HEIGHT);
        int cell_x = (pa.cell_number % grid_width) * CHUNK_WIDTH;
        int cell_y = ((pa.cell_number / grid_width) % grid_height) * CHUNK_HEIGHT;

		// Stops at whichever is smallest: texture height, chunk height or world height.
		for(int j = 0; j < th && j < CHUNK_HEIGHT && j < _w.height; j++)
		{
			for(int i = 0; i < tw && i < chunk_width; i++)
			{
                int i_i = flip ? i : CHUNK_WIDTH - i - 1;
                int x0 = cell_x + i_i;
                // Texture rows count up from the bottom, so this reads the cell top-down. With
                // th=32, cell_y=16 and j=0, y0 = 32-17 = 15.
                int y0 = (th - (cell_y + j + 1));
                Color c = t.GetPixel(x0, y0);

				// find the color in the LUT that best fits
				int best_idx = 0;
				float best_dist = 100000000000f;
				for(int k = 0; k < BlockLUT.Length; k++)
				{
					Color ck = BlockLUT[k].c;
					// Color converts to Vector4 here, so alpha also counts in the distance.
					float dist = Vector4.Distance(ck, c);
					if(dist < best_dist)
					{
						best_dist = dist;
						best_idx = k;
					}
				}

				int chunk_i = start_x + i;
				// Columns past the world's right edge wrap to the left, but only by one world
				// width.
				if(chunk_i >= _w.width)
				{
					chunk_i -= _w.width;
				}

				int t_ = BlockLUT[best_idx].t;
				if(t_ != -1)
				{
					_w.tiles[chunk_i, j].type = t_;
					_w.tiles[chunk_i, j].bg = BlockLUT[best_idx].bg;
				}
				else
				{
					// it's an object - clear the tile
					_w.tiles[chunk_i, j] = (World.Tile)(-1);
					// Objects other than the three names below only clear the tile.
					string o = BlockLUT[best_idx].obj;
					Vector2 p = new Vector2(chunk_i, j);
					if(o == "coin")
					{
						_w.coins.Add(p);
					}
					else if(o == "goomba")
					{
						_w.goombas.Add(p);
					}
					else if(o == "spawn")
					{
						// If a cell holds several spawn pixels, the last one scanned replaces the
						// earlier ones.
						_w.spawn_pos = p;
					}
				}
			}
		}
		generated = true;
	}

	/// <summary>
	/// A registry entry: a texture, which cell of it to use, the area type it serves, and an
	/// inclusive difficulty range held in difficulty.x and difficulty.y.
	/// </summary>
	public class ImageChunkParams
	{
		public string name;
		public Texture2D t;
		public int cell_number;
		public int area_type;
		public Vector2 difficulty;
	}

	static List<ImageChunkParams> possibilities = new List<ImageChunkParams>();
	static bool _has_setup = false;

	/// <summary>
	/// Returns a fresh list of entries whose area matches exactly and whose range contains
	/// difficulty, ends included. It is empty until SetupAllPossibilities has run.
	/// </summary>
	public static List<ImageChunkParams> SelectCandidates(int area_type, float difficulty)
	{
		List<ImageChunkParams> candidates = new List<ImageChunkParams>();
		foreach (ImageChunkParams pa in possibilities)
		{
			if(area_type == pa.area_type &&
				difficulty >= pa.difficulty.x &&
				difficulty <= pa.difficulty.y)
			{
				candidates.Add(pa);
			}
		}
		return candidates;
	}

	public static void AddPossibility(
		string resource_name, int cell_number,
		int area_type, float difficulty_min, float difficulty_max)
	{
		ImageChunkParams pa = new ImageChunkParams();
		pa.name = resource_name;
		// The as cast leaves t null when the resource is missing or is not a Texture2D.
		pa.t = Resources.Load(pa.name) as Texture2D;
		pa.cell_number = cell_number;
		pa.area_type = area_type;
		pa.difficulty.x = difficulty_min;
		pa.difficulty.y = difficulty_max;
		possibilities.Add(pa);
	}

	public static void SetupAllPossibilities()
	{
		// The guard keeps repeated calls from adding every entry to the list a second time.
		if(_has_setup)
			return;
		_has_setup = true;

		for(int i = 0; i < 15; i++)
		{
			AddPossibility("normal",i, 0, 0f, 1f);
		}
		for(int i = 0; i < 15; i++)
		{
			AddPossibility("shattered",i, 1, 0f, 1f);
		}
		for(int i = 0; i < 15; i++)
		{
			AddPossibility("flat",i, 2, 0f, 1f);
		}
		for(int i = 0; i < 15; i++)
		{
			AddPossibility("hilly",i, 4, 0f, 1f);
		}
		for(int i = 0; i < 15; i++)
		{
			AddPossibility("tunnel",i, 3, 0f, 1f);
		}
		AddPossibility("level_1_1", 0, -1, 0f, 1f);
	}
}
