using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Tutorial
{
    [CreateAssetMenu(menuName =  "TorriLio/Data/Tutorials/Tutorial Master Asset")]
    public class TutorialMasterAsset : ScriptableObject
    {
        /// <returns>
        /// a <see cref="TutorialChapter"/> that represents a single tutorial chapter, which is a collection of tutorial steps
        /// </returns>
        public TutorialChapter ReturnChapterByIndex(int index)
        {
            // Unlike ReturnStepByIndex, this does no bounds check. An out-of-range index throws
            // instead of returning null.
            return tutorialChaptersByIndex[index];
        }
        
        [System.Serializable]
        public class TutorialChapter
        {
            /// <summary>
            /// The total number of steps contained in this tutorial chapter. This is a read-only property, since
            /// the list is private, and we don't want to mess with it outside of this class, thus the getter
            /// </summary>
            public int TotalSteps => tutorialSteps.Count;
            
            /// <returns>
            /// a <see cref="TutorialStepBase"/> that represents a tutorial step, which can be either a VO or a user
            /// recording step, or null if the index is out of range
            /// </returns>
            public TutorialStepBase ReturnStepByIndex(int index)
            {
                // Any index outside 0..Count-1 returns null. An in-range slot left empty in the
                // inspector also returns null.
                if (index < 0 || index >= tutorialSteps.Count) return null;
                return tutorialSteps[index];
            }
            
            /// <summary>
            /// this is a read-only collection of tutorial steps, which is needed for processing, but not for modification
            /// </summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<TutorialStepBase> TutorialSteps => tutorialSteps.AsReadOnly();
            
            // ----------  Auto properties, backing fields, and reference fields ---------- 
            [field: SerializeField] public string ChapterName { get; private set; }
            
            /// <summary>
            /// The inspector order of this list is the step order. Nothing here sorts or validates
            /// it.
            /// </summary>
            [SerializeField] private List<TutorialStepBase> tutorialSteps = new List<TutorialStepBase>();
        }
        
        // ----------  Reference fields, backing fields ---------- 
        [SerializeField] private List<TutorialChapter> tutorialChaptersByIndex = new List<TutorialChapter>();
    }
}
