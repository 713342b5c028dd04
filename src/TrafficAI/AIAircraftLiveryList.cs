using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Pool of candidate livery names for AI aircraft fleets; one is picked randomly.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AI Aircraft Livery List Asset")]
    public class AIAircraftLiveryList : ScriptableObject
    {
        [SerializeField] private List<string> liveries = new List<string>();

        /// <summary>Read-only view of the registered liveries.</summary>
        public ReadOnlyCollection<string> Liveries => new ReadOnlyCollection<string>(liveries);

        /// <summary>
        /// Pick a random livery name from those registered, or empty string when the list is
        /// empty.
        /// </summary>
        public string ReturnRandomLivery()
        {
            // An empty list gives string.Empty rather than throwing, so callers must handle an
            // empty name.
            if (liveries.Count <= 0) return string.Empty;
            // Unity's int Random.Range excludes the max, so the index stays within 0..Count-1.
            int index = Random.Range(0, liveries.Count);
            return liveries[index];
        }
    }
}
