/*
 * Loads aircraft model and livery records, each with an airline code and variant, from a JSON file
 * into a serialized list on a Unity asset. LoadAircraftLiveries2024BravoATGDB reads the file at a
 * path from Constants and deserializes it with Newtonsoft.Json into the lower-case JSON class. It
 * then copies each record into the struct in file order. ClearAircraftLiveries2024BravoATG empties
 * the list.
 */
namespace ATC
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using UnityEngine;

    /// <summary>
    /// Property names must match the JSON keys, since deserialization maps by name; title and
    /// taxionlanding are renamed to modelTitle and taxiUsesLandingLight in the struct.
    /// </summary>
    [System.Serializable]
    public class AircraftLiveries2024BravoATGJson
    {
        public string icaotype { get; set; }
        public string icaoairline { get; set; }
        public string title { get; set; }
        public string livery { get; set; }
        public double pitch { get; set; }
        public double cg { get; set; }
        public double gearxpos { get; set; }
        public bool cargo { get; set; }
        public string variant { get; set; }
        public bool taxionlanding { get; set; }
    }

    [CreateAssetMenu(menuName = "TorriLio/Aircraft Liveries 2024 Bravo ATG Asset")]
    public class AircraftLiveries2024BravoATG : ScriptableObject
    {
        /// <summary>
        /// Serializable so Unity stores the loaded list in the asset; icaoAirline and variant are
        /// copied exactly as given in the file.
        /// </summary>
        [System.Serializable]
        public struct AircraftLiveries2024BravoATGData
        {
            public string icaoType;
            public string icaoAirline;
            public string modelTitle;
            public string livery;
            public double pitch;
            public double cg;
            public double gearXPos;
            public bool cargo;
            public string variant;
            public bool taxiUsesLandingLight;
        }

        [field: SerializeField]
        public List<AircraftLiveries2024BravoATGData> AircraftLiveries2024BravoATGList { get; private set; } = new List<AircraftLiveries2024BravoATGData>();

        private void LoadAircraftLiveries2024BravoATGDB()
        {
            // Clearing first makes a reload replace the list rather than append to it.
            AircraftLiveries2024BravoATGList.Clear();

            string jsonString = System.IO.File.ReadAllText(Constants.rawAircraftLiveries2024BravoATGPath);
            List<AircraftLiveries2024BravoATGJson> aircraftLiveriesJson = JsonConvert.DeserializeObject<List<AircraftLiveries2024BravoATGJson>>(jsonString);

            foreach (var data in aircraftLiveriesJson)
            {
                // Mapping the json fields to the struct fields
                AircraftLiveries2024BravoATGData aircraftLivery = new AircraftLiveries2024BravoATGData
                {
                    icaoType = data.icaotype,
                    icaoAirline = data.icaoairline,
                    modelTitle = data.title,
                    livery = data.livery,
                    pitch = data.pitch,
                    cg = data.cg,
                    gearXPos = data.gearxpos,
                    cargo = data.cargo,
                    variant = data.variant,
                    taxiUsesLandingLight = data.taxionlanding
                };

                // Records keep file order and are not deduplicated, so one type and airline may
                // appear several times.
                AircraftLiveries2024BravoATGList.Add(aircraftLivery);
            }
        }

        private void ClearAircraftLiveries2024BravoATG()
        {
            AircraftLiveries2024BravoATGList.Clear();
        }
    }
}
