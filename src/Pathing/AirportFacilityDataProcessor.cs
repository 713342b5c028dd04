/*
 * Holds a shared static list of taxi points and the serializable raw shapes for taxi points and
 * their connections. The raw shapes convert into runtime TaxiPoint and TaxiConnection objects. A
 * connection's conversion takes its end TaxiPoint as an argument, so that point has to be built
 * before the connection.
 */
using TorriLio;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Unity.Burst.Intrinsics;
using UnityEngine;

namespace Pathing
{
    public static class AirportFacilityDataProcessor
    {
        /// <summary>
        /// Static, so every user of the class reads and changes the same list for the lifetime of
        /// the app domain.
        /// </summary>
        public static List<TaxiPoint> taxiPoints = new List<TaxiPoint>();
    }

    [System.Serializable]
    public class TaxiPointRaw
    {
        public string guid;
        public bool isTerminus;
        public int pointType;
        public int orientation;
        public float biasX;
        public float biasZ;
        public List<TaxiConnectionRaw> connections;
        /// <summary>
        /// Passes only the scalar fields and the airport instance; guid and connections are not
        /// handed to the TaxiPoint constructor.
        /// </summary>
        public TaxiPoint ConvertToTaxiPoint(AirportInstance airportInstance) => new TaxiPoint(isTerminus, pointType, orientation, biasX, biasZ, airportInstance);
    }

    [System.Serializable]
    public class TaxiConnectionRaw
    {
        public string icao;
        public float widthFeet;
        public int pathType;
        public bool isGate;
        public string taxiPointGuid;

        public TaxiConnection ConvertToTaxiConnection(AirportInstance airportInstance, TaxiPoint endPoint) => new TaxiConnection(endPoint, icao, isGate, pathType, widthFeet);
    }
}
