using System;

/// <summary>
/// One corner of a chart-defined radio service coverage boundary, in decimal degrees.
/// </summary>
[Serializable]
public struct FisBoundaryVertex
{
    public double latitude;
    public double longitude;
}
