using System;
using System.Collections.Generic;

/// <summary>
/// Decodes a boundary blob from the airspace "geometry" column into polygon vertices.
///
/// The layout is an int32 count of (X, Y) pairs - X/Y being longitude/latitude - followed
/// by count x 2 float32 values. Points are kept in the boundary's own winding.
/// </summary>
public static class BinaryGeometryDecoder
{
    /// <summary>
    /// Decodes a boundary blob into an ordered vertex list.
    /// Returns an empty list for a null or short blob, or a count the blob can't
    /// actually hold, so one bad row folds that volume away rather than throwing.
    /// </summary>
    public static List<WorldCoordinate> DecodeLittleEndian(byte[] blob)
    {
        var coords = new List<WorldCoordinate>();
        // Fewer than 4 bytes cannot hold the count.
        if (blob == null || blob.Length < 4) return coords;

        // BitConverter uses the machine's byte order. It reads little-endian only on little-endian
        // hosts.
        int count = BitConverter.ToInt32(blob, 0);
        // The arithmetic is done in long, so a huge count cannot overflow int and slip past the
        // size check.
        long needed = 4L + ((long)count * 8L);

        // Guard against a count the blob can't hold (corrupt/truncated row) rather than
        // over-reading - a negative or oversized count just yields an empty list.
        if (count <= 0 || blob.Length < needed) return coords;

        coords.Capacity = count;
        int offset = 4;

        for (int i = 0; i < count; i++)
        {
            float lon = BitConverter.ToSingle(blob, offset);
            float lat = BitConverter.ToSingle(blob, offset + 4);
            offset += 8;

            // The stored order is X=lon, Y=lat. The constructor takes latitude first.
            coords.Add(new WorldCoordinate(lat, lon));
        }

        return coords;
    }
}
