using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
// Memory-mapped file access for the 16 terrain .dat files.
// The files hold int16 grid posts at 30 arc-seconds (43200 x 21600), laid out as
// 4 columns of tiles by 4 bands of 4800, 6000, 6000 and 4800 rows.

public class GlobeReader
{
    public const int NUM_DATAFILES = 16;
    public const int GRID_COLUMNS = 43200;
    public const int GRID_ROWS = 21600;
    public const int TILE_COLUMNS = 10800;
    private const int TILE_ROWS_SMALL = 4800;
    private const int TILE_ROWS_LARGE = 6000;
    public const int INVALID = 9000;
    public const int OCEAN = -1;

    /// <summary>Directory holding the 16 .dat files.</summary>
    private readonly string dataDir;

    /// <summary>Set true once a .dat catalog is successfully opened.</summary>
    private volatile bool valid;

    public bool IsValid => valid;

    private readonly MemoryMappedFile[] mappedFiles = new MemoryMappedFile[NUM_DATAFILES];
    private readonly MemoryMappedViewAccessor[] accessors = new MemoryMappedViewAccessor[NUM_DATAFILES];
    private readonly long[] fileLengths = new long[NUM_DATAFILES];
    private readonly string[] dataFilenames = new string[NUM_DATAFILES];
    // Per-tile lazy open; guarded by a dedicated lock object.
    private readonly object openLock = new object();

    public GlobeReader(string? dataDirParam)
    {
        dataDir = dataDirParam!;
        Array.Fill(dataFilenames!, "");
        OpenFiles();
    }

    public bool IsDirValid(string path)
    {
        if (!Directory.Exists(path)) return false;
        // The "???g" pattern lists only four-character names ending in 'g'; one such file is
        // enough for the directory to count.
        var fileList = new DirectoryInfo(path).GetFiles("???g").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);
        foreach (FileInfo file in fileList)
        {
            if (FileEntryValid(file))
                return true;
        }
        return false;
    }

    // a good file entry: exists and name[3] is g or b
    private bool FileEntryValid(FileInfo fileEntry)
    {
        return fileEntry.Exists && (fileEntry.Name[3] == 'g' || fileEntry.Name[3] == 'b');
    }

    /// <summary>Discover the tile files in dataDir. If any is found, IsValid becomes
    /// true. Also the recovery path: call after downloading the files if not found the first time.</summary>
    public bool OpenFiles()
    {
        CloseFiles();
        valid = false;

        if (!IsDirValid(dataDir))
        {
            return false;
        }

        // The "????" pattern matches every four-character name; each one is checked again below.
        var fileList = new DirectoryInfo(dataDir).GetFiles("????").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);

        // loads all files, like a catalog
        foreach(FileInfo fileEntry in fileList)
        {
            if (FileEntryValid(fileEntry))
            {
                // The first letter picks the tile, 'a' being index 0; the index must stay within
                // 0..15 or the array write throws.
                int fileIndex = fileEntry.Name[0] - 'a';
                dataFilenames[fileIndex] = fileEntry.FullName;
                valid = true;
            }
            else
            {
                // Files not ending in 'g' or 'b' are only logged and never mapped.
                EventLogger.Log($"Found invalid file: {fileEntry.FullName}");
            }
        }
        // Returns true whenever the directory check passed; IsValid tells whether any tile was
        // actually registered.
        return true;
    }

    /// <summary>Per-tile lazy map: callers never pay for tiles they don't touch.</summary>
    private MemoryMappedViewAccessor? EnsureOpen(int i)
    {
        // Volatile read fast path: a stale null here just takes the lock.
        var accessor = Volatile.Read(ref accessors[i]);
        if (accessor != null) return accessor;

        lock (openLock)
        {
            // Checked again under the lock because another thread may have published this tile
            // between the fast read and the lock.
            accessor = accessors[i];
            if (accessor != null) return accessor;

            string filename = dataFilenames[i];
            // A tile with no file returns null every time, and callers read that as INVALID or no
            // data.
            if (string.IsNullOrEmpty(filename)) return null;

            // Read-only mapping of the whole file.
            var mapped = MemoryMappedFile.CreateFromFile(filename, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            
            var newAccessor = mapped.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            
            // Cache the file length to avoid expensive UnmanagedMemoryAccessor calls on every sample
            fileLengths[i] = new FileInfo(filename).Length;
            
            mappedFiles[i] = mapped;
            // Volatile publish AFTER the accessor is fully constructed — no reader
            // can observe a half-initialized accessor via the volatile read above.
            Volatile.Write(ref accessors[i], newAccessor);
            return newAccessor;
        }
    }

    public void CloseFiles()
    {
        // Uses the same lock as EnsureOpen, so a tile is never mapped and closed at the same
        // moment.
        lock (openLock)
        {
            for (int i = 0; i < NUM_DATAFILES; i++)
            {
                if (accessors[i] != null)
                {
                    accessors[i]!.Dispose();
                    accessors[i] = null!;
                }
                if (mappedFiles[i] != null)
                {
                    mappedFiles[i]!.Dispose();
                    mappedFiles[i] = null!;
                }
            }
        }
    }

    /// <summary>Grid point elevation at pos, meters (INVALID/ocean sentinels as ints).</summary>
    public int GetElevation(Pos pos)
    {
        if (!valid || !pos.IsValid())
            return INVALID;

        long fileOffset = CalcFileOffset(pos.Longitude, pos.Latitude, out int file);
        return ReadSampleAt(file, fileOffset);
    }

    /// <summary>Grid point elevation by integer grid coordinate. Rows outside the grid are
    /// clamped to the North/South pole rows; columns wrap.</summary>
    public short GetSampleMeters(int gridCol, int gridRow)
    {
        if (!valid)
            return unchecked((short)INVALID);

        // Rows are clamped here, so CalcFileOffset's row wrap-around is never reached from this
        // path.
        if (gridRow < 0)
            gridRow = 0;
        if (gridRow >= GRID_ROWS)
            gridRow = GRID_ROWS - 1;

        long fileOffset = CalcFileOffset(gridCol, gridRow, out int file);
        return (short)ReadSampleAt(file, fileOffset);
    }

    /// <summary>
    /// Bilinearly interpolated elevation at (lon, lat) from four adjacent grid posts,
    /// in meters. OCEAN corners count as sea level. If any corner is INVALID the
    /// nearest grid post is returned instead (NaN if that one is INVALID too).
    /// </summary>
    public float GetElevationBilinear(double lon, double lat)
    {
        if (!valid)
            return float.NaN;

        // grid posts sit at cell centers, half a cell from the cell corners
        double idx = GRID_COLUMNS * (lon + 180.0) / 360.0 - 0.5;
        double idy = GRID_ROWS * (180.0 - (lat + 90.0)) / 180.0 - 0.5;

        int col0 = (int)Math.Floor(idx);
        int row0 = (int)Math.Floor(idy);
        float colOffset = (float)(idx - col0);
        float rowOffset = (float)(idy - row0);

        // GetSampleMeters clamps rows and wraps columns.
        short e00 = GetSampleMeters(col0, row0);
        short e10 = GetSampleMeters(col0 + 1, row0);
        short e01 = GetSampleMeters(col0, row0 + 1);
        short e11 = GetSampleMeters(col0 + 1, row0 + 1);

        // Any value at or above 9000 counts as bad, including whatever ReadSampleAt returns for a
        // tile that is absent.
        bool e00Bad = e00 >= INVALID, e10Bad = e10 >= INVALID, e01Bad = e01 >= INVALID, e11Bad = e11 >= INVALID;
        if (e00Bad || e10Bad || e01Bad || e11Bad)
        {
            // The nearest of the four posts is chosen by rounding each offset at 0.5.
            short nearest = GetSampleMeters(
                colOffset < 0.5f ? col0 : col0 + 1,
                rowOffset < 0.5f ? row0 : row0 + 1);
            if (nearest >= INVALID)
                return float.NaN;
            return nearest == OCEAN ? 0f : nearest;
        }

        // OCEAN (-1) is treated as sea level for the blend
        float f00 = e00 == OCEAN ? 0 : e00;
        float f10 = e10 == OCEAN ? 0 : e10;
        float f01 = e01 == OCEAN ? 0 : e01;
        float f11 = e11 == OCEAN ? 0 : e11;

        // blend across lon, then lat
        float topMeters = f00 + (f10 - f00) * colOffset;
        float botMeters = f01 + (f11 - f01) * colOffset;

        return topMeters + (botMeters - topMeters) * rowOffset;
    }

    /// <summary>Dataset signature for persistent cache validation: folds each
    /// loaded tile file's size and last-write time into one value.</summary>
    public long GetDatasetSignature()
    {
        // Begins at 17 and folds in each tile as sig × 31 + value, in tile index order; absent
        // tiles are skipped, so adding or removing a file changes the result.
        long sig = 17L;
        for (int i = 0; i < NUM_DATAFILES; i++)
        {
            string name = dataFilenames[i];
            if (string.IsNullOrEmpty(name)) continue;
            var fi = new FileInfo(name);
            sig = unchecked(sig * 31 + fi.Length);
            sig = unchecked(sig * 31 + fi.LastWriteTimeUtc.Ticks);
        }
        return sig;
    }

    /// <summary>This tile's place in the 4x4 layout, in grid cells: bands of
    /// 4800, 6000, 6000 and 4800 rows, columns 0, 10800, 21600, 32400.
    /// Returns false when the tile file was not found.</summary>
    public bool GetTileGeometry(int fileIndex, out int globalColStart, out int globalRowStart, out int rows)
    {
        int band = fileIndex / 4;
        int col = fileIndex % 4;
        globalColStart = col * TILE_COLUMNS;
        rows = (band == 0 || band == 3) ? TILE_ROWS_SMALL : TILE_ROWS_LARGE;
        globalRowStart = band switch
        {
            0 => 0,
            1 => TILE_ROWS_SMALL,
            2 => TILE_ROWS_SMALL + TILE_ROWS_LARGE,
            _ => TILE_ROWS_SMALL + TILE_ROWS_LARGE + TILE_ROWS_LARGE,
        };
        return !string.IsNullOrEmpty(dataFilenames[fileIndex]);
    }

    /// <summary>
    /// Bulk read of whole tile rows into <paramref name="dest"/>. False when the tile
    /// can't be opened or the row range lies past the tile's byte length. Samples are
    /// copied unmodified, sentinels included; callers must filter them.
    /// </summary>
    public unsafe bool ReadTileRows(int fileIndex, int localRowStart, int rowCount, short[] dest)
    {
        if (!valid) return false;
        var accessor = EnsureOpen(fileIndex);
        if (accessor == null) return false;

        // Two bytes per int16 sample; a tile row is 10800 samples, so 21,600 bytes.
        long localByteOffset = (long)localRowStart * TILE_COLUMNS * 2;
        long byteLength = (long)rowCount * TILE_COLUMNS * 2;
        // The check is against the file's actual length, so a short file fails here before any
        // memory is copied.
        if (localByteOffset < 0 || localByteOffset + byteLength > fileLengths[fileIndex])
            return false;

        byte* ptr = null;
        var handle = accessor.SafeMemoryMappedViewHandle;
        // The pointer must be released on every path, which the finally below ensures.
        handle.AcquirePointer(ref ptr);
        try
        {
            // PointerOffset is added because the view's pointer can start before the requested
            // offset, at a page boundary.
            long readOffset = accessor.PointerOffset + localByteOffset;
            // dest must hold at least rowCount × 10800 shorts or the copy throws.
            System.Runtime.InteropServices.Marshal.Copy((nint)(ptr + readOffset), dest, 0, rowCount * TILE_COLUMNS);
        }
        finally
        {
            handle.ReleasePointer();
        }
        return true;
    }

    /// <summary>Read one elevation at the byte offset the CalcFileOffset formula
    /// produces inside <paramref name="fileIndex"/>'s mapping.</summary>
    private int ReadSampleAt(int fileIndex, long fileOffset)
    {
        var accessor = EnsureOpen(fileIndex);
        if (accessor == null) return INVALID;

        // Bounds check against cached length instead of accessor.Capacity (avoids expensive UnmanagedMemoryAccessor overhead)
        if (fileOffset < 0 || fileOffset + 2 > fileLengths[fileIndex]) return INVALID;

        return accessor.ReadInt16(fileOffset);
    }

    /// <summary>
    /// Convert a latitude and longitude pair into a column and row,
    /// then into a file offset and data file index.
    /// </summary>
    /// <returns>The data file index is returned in [out] file.</returns>
    private long CalcFileOffset(double lonx, double laty, out int file)
    {
        // Each cell index on the 43200 x 21600 grid covers an equal angle, so index = fraction of axis.
        int colIndex = (int)(GRID_COLUMNS * (lonx + 180) / 360);
        // The cast truncates toward zero, so small negative fractions become index 0 rather than
        // -1.
        int rowIndex = (int)(GRID_ROWS * (180 - (laty + 90)) / 180);

        return CalcFileOffset(colIndex, rowIndex, out file);
    }

    private long CalcFileOffset(int gridCol, int gridRow, out int file)
    {
        // normalize into grid ranges, useful if user is not checking the coordinates or if trying to find off world coordinates purposefully
        while (gridCol >= GRID_COLUMNS)
            gridCol -= GRID_COLUMNS;

        while (gridCol < 0)
            gridCol += GRID_COLUMNS;

        while (gridRow >= GRID_ROWS)
            gridRow -= GRID_ROWS;

        while (gridRow < 0)
            gridRow += GRID_ROWS;

        int col = gridCol / TILE_COLUMNS; // int division drops the remainder
        int a = gridCol % TILE_COLUMNS;

        int row;
        int b;
        if (gridRow < TILE_ROWS_SMALL)
        {
            row = 0;
            b = gridRow;
        }
        else if (gridRow < TILE_COLUMNS)
        {
            row = 1;
            b = gridRow - TILE_ROWS_SMALL;
        }
        else if (gridRow < TILE_ROWS_SMALL + TILE_ROWS_LARGE + TILE_ROWS_LARGE)
        {
            row = 2;
            // Subtracts 10800, the row where band 2 begins.
            b = gridRow - TILE_COLUMNS;
        }
        else if (gridRow < GRID_ROWS)
        {
            row = 3;
            b = gridRow - (TILE_ROWS_SMALL + TILE_ROWS_LARGE + TILE_ROWS_LARGE);
        }
        else
        {
            // Should not happen after normalizing gridRow into range above.
            throw new Exception($"Invalid grid row {gridRow}");
        }

        // Tiles are numbered row-major: band × 4 + column, 0 to 15.
        file = row * 4 + col;

        // calculate file offset from the grid, by adding the rows offset to the column one.
        // the values here are the number of grid values to walk into the dat file.
        long rowStartIndex = (long)b * TILE_COLUMNS;
        long rowColumn = a + rowStartIndex;

        // multiply by two to now do a byte offset into the dat file.
        long fileOffset = rowColumn * 2;

        return fileOffset;
    }
}
