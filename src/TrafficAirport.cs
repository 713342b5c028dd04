/*
 * Serializable record of one airport: identifier, name, IFR and speed-descriptor flags, position,
 * elevation, magnetic variation, and lists of runways, approaches, SIDs, STARs and communications.
 */
using System.Collections.Generic;

[System.Serializable]
public class TrafficAirport {
    public string icaoId;
    public string name;
    public string areaCode;
    public bool hasIfr;
    public bool speedDescriptorsAvailable;
    public double latitude;
    public double longitude;
    public double elevationFeet;
    public double magneticVariation;
    public List<RunwayDetails> runways;
    public List<Approach> approaches;
    public List<Sid> sids;
    public List<Star> stars;
    public List<CommDetails> comms;
}
