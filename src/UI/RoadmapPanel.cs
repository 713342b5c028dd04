/*
 * Rebuilds the roadmap list each time the panel opens and shows the selected item's description
 * through a typewriter effect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class RoadmapPanel : MonoBehaviour, IMainUIPanel
    {
        [SerializeField] private RoadmapItem roadmapItemPrefab;
        [SerializeField] private GameObject arrowPrefab;
        [SerializeField] private TypewriterEffect description;
        [SerializeField] private Transform itemHolder;
        [SerializeField] private RoadmapDataAsset roadmapAsset;
        [SerializeField] private ToggleGroup toggleGroup;
        
        /// <summary>
        /// Called when panel is opened
        /// </summary>
        public void OnPanelOpened()
        {
            description.SyncText(string.Empty);
            var roadmapData = roadmapAsset.RoadmapItems;
            
            // Destroy takes effect at the end of the frame, so the old children can be removed
            // while iterating here, but they remain in the holder beside the new ones until then.
            foreach (Transform t in itemHolder)
            {
                Destroy(t.gameObject);
            }
            
            var index = 0;
            foreach (var data in roadmapData)
            {
                var newItem = Instantiate(roadmapItemPrefab, itemHolder);
                newItem.SyncRoadmapItem(this, data, toggleGroup, index);

                // Arrows go only between items, so three items produce item, arrow, item, arrow,
                // item.
                if (index < roadmapData.Count - 1)
                {
                    Instantiate(arrowPrefab, itemHolder);
                }
                index++;
            }
        }
        
        /// <summary>
        /// Called when a roadmap item is selected
        /// </summary>
        /// <param name="index"> index of the selected item </param>
        public void OnSelectRoadmapItem(int index)
        {
            var roadmapData = roadmapAsset.RoadmapItems;
            // The index matches RoadmapItems because OnPanelOpened assigned it in list order,
            // which holds as long as the asset has not changed since the panel opened.
            description.SyncText(roadmapData[index].description);
        }
    }
}
