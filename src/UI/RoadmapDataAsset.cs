/*
 * Stores the roadmap items edited in the inspector and exposes them as a read-only view that
 * RoadmapPanel lists.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace UI
{
    [System.Serializable]
    public class RoadmapData
    {
        /// <summary>
        /// RoadmapItem hides the experimental badge once completed is set, so the check mark and
        /// the badge are never shown together.
        /// </summary>
        public bool completed;
        public bool experimental;
        
        public string  name;
        public Sprite  icon;
    
        [Multiline(5)]
        public string  description;
    }
    
    [CreateAssetMenu(menuName = "TorriLio/Roadmap Data Asset")]
    public class RoadmapDataAsset : ScriptableObject
    {
        [SerializeField] private List<RoadmapData> roadmapItems = new ();
        public ReadOnlyCollection<RoadmapData> RoadmapItems => new (roadmapItems);
    }
}
