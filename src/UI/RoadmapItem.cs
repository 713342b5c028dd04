using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// One roadmap entry; it tells the panel its index when its toggle is selected.
    /// </summary>
    public class RoadmapItem : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI roadmapTitle;
        [SerializeField] private Image roadmapIcon;
        /// <summary>
        /// Not read anywhere in this class; the data arrives through SyncRoadmapItem.
        /// </summary>
        [SerializeField] private RoadmapDataAsset roadmapAsset;
        [SerializeField] private GameObject completedCheck;
        [SerializeField] private GameObject experimentalBadge;
        
        [Space]
        [SerializeField] private Toggle selectionToggle;

        private bool initialized;
        private RoadmapPanel roadmapPanel;
        private int itemIndex;

        /// <summary>
        /// Populates a roadmap item with its data
        /// </summary>
        /// <param name="roadmapPanel"> reference to the RoadmapPanel for toggle callbacks </param>
        /// <param name="roadmapData"> reference to the current roadmap data </param>
        /// <param name="toggleGroup"> toggle group for this roadmap item </param>
        /// <param name="itemIndex"> index of the current roadmap item </param>
        public void SyncRoadmapItem(RoadmapPanel roadmapPanel, RoadmapData roadmapData, ToggleGroup toggleGroup, int itemIndex)
        {
            // Assign data
            this.roadmapPanel = roadmapPanel;
            // The index must match the item's position in RoadmapItems, because the panel looks
            // the description up by it.
            this.itemIndex = itemIndex;
            selectionToggle.group = toggleGroup;
            
            roadmapTitle.text  = roadmapData.name;
            roadmapIcon.sprite = roadmapData.icon;
            completedCheck.SetActive(roadmapData.completed);
            // A completed item never shows the experimental badge, even when it is flagged
            // experimental.
            experimentalBadge.SetActive(roadmapData.experimental && !roadmapData.completed);
            initialized = true;
        }

        /// <summary>
        /// Roadmap callback after selecting item
        /// </summary>
        /// <param name="selected"> bool: true if selected, false if deselected </param>
        public void OnProductSelected(bool selected)
        {
            if (!selected)
            {
                return;
            }

            // Toggle events from before SyncRoadmapItem are ignored, while roadmapPanel is still
            // null.
            if (!initialized)
            {
                return;
            }
            
            roadmapPanel.OnSelectRoadmapItem(itemIndex);
        }
    }
}
