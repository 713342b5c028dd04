using System.Collections.Generic;
using UnityEngine;

/* An airspace volume with one polygon, a fixed frequency and no per-station
 * frequency centres.  When no centre matches, it answers with a centre built
 * from its own callsign, frequency and logon code at the polygon's centre. */
public class AirspaceRegion : Region {
    public readonly float Frequency;

    private string name;
    private string callSign;
    private string cpdlcLogonCode;

    public override string Name {
        get {
            return name;
        }
    }

    public AirspaceRegion(string name, string callSign, float frequency,
        IEnumerable<WorldCoordinate> coordinates, string cpdlcLogonCode)
        : base(coordinates, new List<FrequencyCenter>()) {
        Frequency = frequency;
        this.name = name;
        this.callSign = callSign;
        this.cpdlcLogonCode = cpdlcLogonCode;
    }

    public override FrequencyCenter FindClosestCenter(WorldCoordinate coordinate, double frequency = 0) {
        var closestCenter = base.FindClosestCenter(coordinate, frequency);
        float freq = (float)frequency;
        // A synthetic centre is built only when the base lookup found nothing and the request
        // asked for any frequency or this region's own.
        if (closestCenter.IsEmpty) {
            if (Mathf.Approximately(freq, 0) || Mathf.Approximately(freq, Frequency)) {
                return new FrequencyCenter() {
                    Frequency = Frequency,
                    CallSign = callSign,
                    RemoteName = Name,
                    Coords = TransformUtilities.TransformCartToSpherical(Center, 11132f),
                    FIR = "",
                    AreaCode = "",
                    CpdlcLogonCode = cpdlcLogonCode
                };
            }
        }

        return closestCenter;
    }
}
