using UnityEngine;

namespace UI.TaxiMap {
    /// <summary>
    /// Labelled map marker — a runway designator (e.g. "19R") or gate name anchored to a world
    /// position.
    /// </summary>
    public class TaxiMapIcao : MonoBehaviour, ITaxiMapSprite
    {
        [SerializeField]
        private RectTransform thisRect;
        [SerializeField]
        private TMPro.TextMeshProUGUI text;
    
        /// <summary>
        /// Unset until Sync is called.
        /// </summary>
        public RectTransform RectTransform {get; private set;}

        public WorldPosition WorldPos {get; private set;}
    
        public string TextValue { get; private set; }

        /// <summary>
        /// The caller must call Sync before the marker is positioned; RectTransform and WorldPos
        /// are read from it.
        /// </summary>
        public void Sync(string icao, WorldPosition worldPos)
        {
            TextValue = icao;
            text.text = icao;
            WorldPos = worldPos;
            RectTransform = thisRect;
        }
    }
}
