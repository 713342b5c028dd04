/*
 * Builds one airport's block of radio frequencies. It creates an entry for each comm record, sizes
 * the grid cells to fit the longest runway list, and shows an ATIS line only when ATIS text is
 * given.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class RadioCommSet : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private Transform commHolder;
        [SerializeField] private Transform atisHolder;
        [SerializeField] private GridLayoutGroup gridLayout;
        
        [SerializeField] private RadioCommEntry radioCommPrefab;
        [SerializeField] private RadioCommATISEntry radioCommAtisPrefab;

        private const float cellSizeXBase         = 250f;
        private const float cellSizeXPerRunway    = 100f;
        private const float cellSizeYNoRunways    =  50f;
        private const float cellSizeYWithRunways  = 100f;
        
        /// <summary>
        /// Sync the whole airport set
        /// </summary>
        /// <param name="title"> the title of the set to set </param>
        public void Sync(AirportRadioListPanel radioPanel, string title, string atisText, List<AirportRadioListPanel.RadioCommSetEntry> commList)
        {
            titleText.text = title;

            var hasRunways = commList.Exists(x => x.runwaysPerComm.Count > 0);
            var hasCpdlcConnect = commList.Exists(x => !string.IsNullOrEmpty(x.cpdlcLogonCode));
            // commList must hold at least one entry, because Max throws on an empty sequence.
            var largestRunwayRange = commList.Max(x => x.runwaysPerComm.Count);
            commList.ForEach((x) =>
            {
                var newEntry = Instantiate(radioCommPrefab, commHolder);
                newEntry.Sync(radioPanel, x);
            });

            // Cell width grows only past two runways: a largest count of 3 gives 250 + 3 × 100 =
            // 550, while a count of 2 stays at 250. Cell height is 100 when any entry has runways
            // or a CPDLC code, and 50 otherwise.
            gridLayout.cellSize = new Vector2(cellSizeXBase + (largestRunwayRange > 2 ? largestRunwayRange * cellSizeXPerRunway : 0), (hasRunways || hasCpdlcConnect) ? cellSizeYWithRunways : cellSizeYNoRunways);

            var hasAtis = !string.IsNullOrEmpty(atisText);
            // When atisText is null or empty the holder is hidden and no ATIS entry is created.
            atisHolder.gameObject.SetActive(hasAtis);
            if (hasAtis)
            {
                var newAtis = Instantiate(radioCommAtisPrefab, atisHolder);
                newAtis.Sync(atisText);
            }
        }
    }
}
