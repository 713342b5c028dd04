/*
 * Loads aircraft model and livery records from a JSON file into a serialized list on a Unity
 * asset, so the data is kept with the asset. LoadAircraftLiveries2024DB reads the file at a path
 * from Constants and deserializes it with Newtonsoft.Json into the lower-case JSON class. It then
 * copies each record field by field into the struct. ClearAircraftLiveries2024 empties the list.
 */
namespace ATC
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using UnityEngine;

    /// <summary>
    /// Property names must match the JSON keys, since deserialization maps by name; the struct
    /// renames some of them, for example taxionlanding becomes taxiUsesLandingLight.
    /// </summary>
    [System.Serializable]
    public class AircraftLiveries2024Json
    {
        public string icaotype { get; set; }
        public string title { get; set; }
        public string livery { get; set; }
        public double pitch { get; set; }
        public double cg { get; set; }
        public double gearxpos { get; set; }
        public bool cargo { get; set; }
        public bool taxionlanding { get; set; }
    }

    [CreateAssetMenu(menuName = "TorriLio/Aircraft Liveries 2024 Asset")]
    public class AircraftLiveries2024 : ScriptableObject
    {
        /// <summary>
        /// Serializable so Unity stores the loaded list in the asset itself.
        /// </summary>
        [System.Serializable]
        public struct AircraftLiveries2024Data
        {
            public string icaoType;
            public string modelTitle;
            public string livery;
            public double pitch;
            public double cg;
            public double gearXPos;
            public bool cargo;
            public bool taxiUsesLandingLight;
        }

        [field: SerializeField]
        public List<AircraftLiveries2024Data> AircraftLiveries2024List { get; private set; } = new List<AircraftLiveries2024Data>();

        private void LoadAircraftLiveries2024DB()
        {
            // Clearing first makes a reload replace the list rather than append to it.
            AircraftLiveries2024List.Clear();

            string jsonString = System.IO.File.ReadAllText(Constants.rawAircraftLiveries2024Path);
            List<AircraftLiveries2024Json> aircraftLiveriesJson = JsonConvert.DeserializeObject<List<AircraftLiveries2024Json>>(jsonString);

            foreach (var data in aircraftLiveriesJson)
            {
                // Mapping the json fields to the struct fields
                AircraftLiveries2024Data aircraftLivery = new AircraftLiveries2024Data
                {
                    icaoType = data.icaotype,
                    modelTitle = data.title,
                    livery = data.livery,
                    pitch = data.pitch,
                    cg = data.cg,
                    gearXPos = data.gearxpos,
                    cargo = data.cargo,
                    taxiUsesLandingLight = data.taxionlanding
                };

                // Records keep file order and are not deduplicated.
                AircraftLiveries2024List.Add(aircraftLivery);
            }
        }

        private void ClearAircraftLiveries2024()
        {
            AircraftLiveries2024List.Clear();
        }
    }
}
