using System.Collections.Generic;
using UnityEngine;

namespace Tutorial
{
    /// <summary>
    /// A <see cref="ScriptableObject"/> inheriting <see cref="TutorialStepBase"/> that represents a Tutorial VO step
    /// </summary>
    [CreateAssetMenu(menuName =  "TorriLio/Data/Tutorials/Tutorial VO Step")]
    public class TutorialStepVO : TutorialStepBase
    {
        
        /// <summary>
        /// This public property allows us to easily acesss the list of image timestamps for this step from
        /// the <see cref="TutorialManager"/>, which needs to know when to display which images throughout playback.
        ///
        /// Since the list is meant to be modified from within the inspector, we mark it <see cref="SerializeField"/>,
        /// but don't want to expose the list of tuples for modification, thus this read-only property for easy access
        /// </summary>
        public IReadOnlyList<ImageTimestamp> ImageTimestamps => imageTimestamps;
        /// <summary>
        /// the voClip that is associated with this step, it is a reference to the actual <see cref="AudioClip"/> to use
        /// the <see cref="TutorialManager"/> simply needs to play this
        /// </summary>
        public AudioClip VOClip => voClip;
        
        
        // ----------  Data structures ----------
        /// <summary>
        /// Timestamps for images to display during this step, which is essentially a list of tuples containing
        /// the timestamp at which to display the image in a panel, and the actual image to display
        /// </summary>
        [System.Serializable]
        public struct ImageTimestamp
        {
            /// <summary>
            /// Entries keep the order set in the inspector. Nothing here sorts them by timestamp,
            /// so readers must not assume they are in time order.
            /// </summary>
            public float timestamp;
            /// <summary>
            /// Stored per entry alongside the sprite. This asset only carries the flag; it does not
            /// act on it.
            /// </summary>
            public bool deleteImage;
            public Sprite imageAtTimestamp;
        }
        
        // ----------  Reference fields, backing fields, and Serialized Private Fields ---------- 
        /// <summary>
        /// Collection of <see cref="ImageTimestamp"/> structs, see <see cref="ImageTimestamps"/>
        /// for more information
        /// </summary>
        [SerializeField] private List<ImageTimestamp> imageTimestamps = new List<ImageTimestamp>();
        
        // Backing field for the VO Clip, see <see cref="VOClip"/> for more information
        [SerializeField] private AudioClip voClip;
    }
}
