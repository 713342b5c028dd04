/*
 * An editor-created asset holding a list of donut entries. Each entry pairs a type with the
 * ordered sprites that DonutController steps through, one per chomp, starting from index 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EasterEggs
{
    [CreateAssetMenu(menuName = "TorriLio/Donut Data Asset")]
    public class DonutDataAsset : ScriptableObject
    {
        [field: SerializeField] public List<DonutData> DonutDataEntires { get; private set; } = new List<DonutData>();

        [System.Serializable]
        public class DonutData
        {
            public DonutType donutType;
            
            [Space]
            public List<Sprite> donutSprites;
        }

        public enum DonutType
        {
            Glazed,
            Sprinkles,
            Chocolate
        }
    }
}
