using System;
using System.IO;

/// <summary>
/// Max-elevation pyramid over the GlobeReader grid (43200 x 21600 cells).
/// Level 0 holds the max of each 8 x 8 cell block; each level above halves both
/// dimensions by taking the max of 2 x 2 blocks of the level below. Values are meters,
/// with samples at or below 0 m or above 8848 m left out (a block of only such samples
/// holds 0). Queries cover the rect with the coarsest whole blocks that fit and read the
/// edges that no whole block covers from the raw grid, so the answer is exact.
/// </summary>
public class TerrainMaxPyramid
{
    /// <summary>Cells per side of a level 0 block; divides every tile's rows and columns.</summary>
    private const int BaseBlock = 8;
    private const int CacheMagic = 0x5850544D; // "MTPX"
    private const int CacheVersion = 1;

    private short[][] levels;
    private int[] levelCols;
    private int[] levelRows;
    private volatile bool ready;

    /// <summary>True once Build or TryLoadCache has filled every level.</summary>
    public bool IsReady => ready;

    /// <summary>
    /// Reads every tile of <paramref name="reader"/> band by band and fills all levels.
    /// Tiles whose file is missing leave their blocks at 0, the same as the dense scan,
    /// which skips the INVALID samples such tiles return.
    /// </summary>
    public void Build(GlobeReader reader)
    {
        if (reader == null || !reader.IsValid) return;

        int cols0 = GlobeReader.GRID_COLUMNS / BaseBlock;
        int rows0 = GlobeReader.GRID_ROWS / BaseBlock;
        var baseLevel = new short[cols0 * rows0];

        var band = new short[BaseBlock * GlobeReader.TILE_COLUMNS];
        for (int fileIndex = 0; fileIndex < GlobeReader.NUM_DATAFILES; fileIndex++)
        {
            if (!reader.GetTileGeometry(fileIndex, out int colStart, out int rowStart, out int rows)) continue;

            for (int localRow = 0; localRow < rows; localRow += BaseBlock)
            {
                if (!reader.ReadTileRows(fileIndex, localRow, BaseBlock, band)) break;

                int blockRow = (rowStart + localRow) / BaseBlock;
                int blockColStart = colStart / BaseBlock;
                for (int bc = 0; bc < GlobeReader.TILE_COLUMNS / BaseBlock; bc++)
                {
                    short max = 0;
                    int c0 = bc * BaseBlock;
                    for (int r = 0; r < BaseBlock; r++)
                    {
                        int offset = r * GlobeReader.TILE_COLUMNS + c0;
                        for (int c = 0; c < BaseBlock; c++)
                        {
                            short e = band[offset + c];
                            if (e <= 0 || e > 8848) continue;   // ocean / invalid
                            if (e > max) max = e;
                        }
                    }
                    baseLevel[blockRow * cols0 + blockColStart + bc] = max;
                }
            }
        }

        BuildLevelsAbove(baseLevel, cols0, rows0);
    }

    /// <summary>
    /// Loads the pyramid written by SaveCache. Returns false (and stays not ready) when the
    /// file is missing, unreadable, of another layout, or stored for another dataset signature.
    /// </summary>
    public bool TryLoadCache(string path, long signature)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;

        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(stream))
            {
                if (br.ReadInt32() != CacheMagic) return false;
                if (br.ReadInt32() != CacheVersion) return false;
                if (br.ReadInt32() != BaseBlock) return false;
                if (br.ReadInt64() != signature) return false;

                int count = br.ReadInt32();
                if (count <= 0 || count > 32) return false;

                var loaded = new short[count][];
                var cols = new int[count];
                var rows = new int[count];
                int expectCols = GlobeReader.GRID_COLUMNS / BaseBlock;
                int expectRows = GlobeReader.GRID_ROWS / BaseBlock;
                for (int l = 0; l < count; l++)
                {
                    cols[l] = br.ReadInt32();
                    rows[l] = br.ReadInt32();
                    if (cols[l] != expectCols || rows[l] != expectRows) return false;

                    int n = cols[l] * rows[l];
                    byte[] bytes = br.ReadBytes(n * sizeof(short));
                    if (bytes.Length != n * sizeof(short)) return false;
                    loaded[l] = new short[n];
                    Buffer.BlockCopy(bytes, 0, loaded[l], 0, bytes.Length);

                    expectCols = (expectCols + 1) / 2;
                    expectRows = (expectRows + 1) / 2;
                }

                levels = loaded;
                levelCols = cols;
                levelRows = rows;
                ready = true;
                return true;
            }
        }
        catch (Exception ex)
        {
            EventLogger.Log("[TerrainMap] Max pyramid cache unreadable: " + ex.Message, forcePrint: true);
            return false;
        }
    }

    /// <summary>
    /// Writes every level, tagged with <paramref name="signature"/>, to <paramref name="path"/>.
    /// The file is written beside the target and then moved over it, so a reader never sees
    /// a half-written cache.
    /// </summary>
    public void SaveCache(string path, long signature)
    {
        if (!ready || string.IsNullOrEmpty(path)) return;

        try
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            string tmp = path + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var bw = new BinaryWriter(stream))
            {
                bw.Write(CacheMagic);
                bw.Write(CacheVersion);
                bw.Write(BaseBlock);
                bw.Write(signature);
                bw.Write(levels.Length);
                for (int l = 0; l < levels.Length; l++)
                {
                    bw.Write(levelCols[l]);
                    bw.Write(levelRows[l]);
                    var bytes = new byte[levels[l].Length * sizeof(short)];
                    Buffer.BlockCopy(levels[l], 0, bytes, 0, bytes.Length);
                    bw.Write(bytes);
                }
            }
            File.Move(tmp, path, true);
        }
        catch (Exception ex)
        {
            EventLogger.Log("[TerrainMap] Max pyramid cache not saved: " + ex.Message, forcePrint: true);
        }
    }

    /// <summary>
    /// Max elevation in meters over grid cells c0..c1 x r0..r1 (inclusive). Rows are clamped
    /// to the grid, columns wrap (a span of a full turn or more covers every column).
    /// Returns 0 when no cell holds land, or when the pyramid is not ready.
    /// </summary>
    public int MaxInGridRect(GlobeReader reader, int c0, int r0, int c1, int r1)
    {
        if (!ready) return 0;
        if (c1 < c0 || r1 < r0) return 0;

        r0 = Math.Max(r0, 0);
        r1 = Math.Min(r1, GlobeReader.GRID_ROWS - 1);
        if (r1 < r0) return 0;

        if (c1 - c0 + 1 >= GlobeReader.GRID_COLUMNS)
        {
            return MaxInRect(reader, levels.Length - 1, 0, r0, GlobeReader.GRID_COLUMNS - 1, r1);
        }

        int start = WrapCol(c0);
        int end = start + (c1 - c0);
        if (end < GlobeReader.GRID_COLUMNS)
        {
            return MaxInRect(reader, levels.Length - 1, start, r0, end, r1);
        }

        // The span crosses the antimeridian: split it at the seam.
        int east = MaxInRect(reader, levels.Length - 1, start, r0, GlobeReader.GRID_COLUMNS - 1, r1);
        int west = MaxInRect(reader, levels.Length - 1, 0, r0, end - GlobeReader.GRID_COLUMNS, r1);
        return Math.Max(east, west);
    }

    /// <summary>
    /// Max over a rect inside the grid, using whole blocks of <paramref name="level"/> or finer.
    /// The whole blocks of the coarsest level that fits are read from the pyramid; the strips
    /// around them go one level down, and below level 0 to the raw grid.
    /// </summary>
    private int MaxInRect(GlobeReader reader, int level, int c0, int r0, int c1, int r1)
    {
        if (c1 < c0 || r1 < r0) return 0;

        for (; level >= 0; level--)
        {
            int size = BaseBlock << level;
            int bc0 = (c0 + size - 1) / size;
            int bc1 = c1 == GlobeReader.GRID_COLUMNS - 1 ? levelCols[level] - 1 : (c1 + 1) / size - 1;
            int br0 = (r0 + size - 1) / size;
            int br1 = r1 == GlobeReader.GRID_ROWS - 1 ? levelRows[level] - 1 : (r1 + 1) / size - 1;
            if (bc0 > bc1 || br0 > br1) continue;

            int max = 0;
            short[] data = levels[level];
            int stride = levelCols[level];
            for (int br = br0; br <= br1; br++)
            {
                for (int bc = bc0; bc <= bc1; bc++)
                {
                    short m = data[br * stride + bc];
                    if (m > max) max = m;
                }
            }

            // Cells covered by the whole blocks: ic0..ic1 x ir0..ir1.
            int ic0 = bc0 * size;
            int ic1 = Math.Min((bc1 + 1) * size, GlobeReader.GRID_COLUMNS) - 1;
            int ir0 = br0 * size;
            int ir1 = Math.Min((br1 + 1) * size, GlobeReader.GRID_ROWS) - 1;

            // Full-width strips above and below, then the side strips between them.
            max = Math.Max(max, MaxInRect(reader, level - 1, c0, r0, c1, ir0 - 1));
            max = Math.Max(max, MaxInRect(reader, level - 1, c0, ir1 + 1, c1, r1));
            max = Math.Max(max, MaxInRect(reader, level - 1, c0, ir0, ic0 - 1, ir1));
            max = Math.Max(max, MaxInRect(reader, level - 1, ic1 + 1, ir0, c1, ir1));
            return max;
        }

        return DenseMax(reader, c0, r0, c1, r1);
    }

    private static int DenseMax(GlobeReader reader, int c0, int r0, int c1, int r1)
    {
        int max = 0;
        for (int r = r0; r <= r1; r++)
        {
            for (int c = c0; c <= c1; c++)
            {
                short e = reader.GetSampleMeters(c, r);
                if (e <= 0 || e > 8848) continue;   // ocean / invalid
                if (e > max) max = e;
            }
        }
        return max;
    }

    /// <summary>
    /// Fills the levels above <paramref name="baseLevel"/> down to a single block, then
    /// publishes them all at once.
    /// </summary>
    private void BuildLevelsAbove(short[] baseLevel, int cols0, int rows0)
    {
        var built = new System.Collections.Generic.List<short[]> { baseLevel };
        var cols = new System.Collections.Generic.List<int> { cols0 };
        var rows = new System.Collections.Generic.List<int> { rows0 };

        while (cols[cols.Count - 1] > 1 || rows[rows.Count - 1] > 1)
        {
            short[] below = built[built.Count - 1];
            int bCols = cols[cols.Count - 1], bRows = rows[rows.Count - 1];
            int nCols = (bCols + 1) / 2, nRows = (bRows + 1) / 2;
            var next = new short[nCols * nRows];
            for (int r = 0; r < nRows; r++)
            {
                for (int c = 0; c < nCols; c++)
                {
                    short max = 0;
                    for (int dr = 0; dr < 2; dr++)
                    {
                        int sr = r * 2 + dr;
                        if (sr >= bRows) break;
                        for (int dc = 0; dc < 2; dc++)
                        {
                            int sc = c * 2 + dc;
                            if (sc >= bCols) break;
                            short m = below[sr * bCols + sc];
                            if (m > max) max = m;
                        }
                    }
                    next[r * nCols + c] = max;
                }
            }
            built.Add(next);
            cols.Add(nCols);
            rows.Add(nRows);
        }

        levels = built.ToArray();
        levelCols = cols.ToArray();
        levelRows = rows.ToArray();
        ready = true;
    }

    private static int WrapCol(int c)
    {
        c %= GlobeReader.GRID_COLUMNS;
        if (c < 0) c += GlobeReader.GRID_COLUMNS;
        return c;
    }
}
