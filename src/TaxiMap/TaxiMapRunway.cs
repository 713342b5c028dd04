/*
 * Lays out one onscreen runway: a line renderer for the strip and two canvases that carry the
 * runway numbers at each end. Sync sets the strip width and decides whether markings and numbers
 * show. Each Update while the taxi map is active recomputes both ends from the player data, then
 * moves the line and both canvases to match.
 */
namespace TaxiMap
{
    using UnityEngine;
    using TMPro;

    /// <summary>
    /// Logic for the onscreen runway.
    /// </summary>
    public class TaxiMapRunway : MonoBehaviour
    {
        [SerializeField] 
        private LineRenderer lineRenderer;
        [SerializeField] 
        private TextMeshProUGUI runwayNumbers01, runwayNumbers02;
        [SerializeField] 
        private Transform runwayCanvas01, runwayCanvas02;
        [SerializeField] 
        private RectTransform runwayMarkings01, runwayMarkings02;
        [SerializeField] 
        private BoolValue isTaxiMapActive;
        [SerializeField] 
        private CommonData commonData;

        private RunwayDetails runway;
        private RunwayDetails reverseRunway;

        public void Sync(RunwayDetails runway, RunwayDetails reverseRunway, string runwayId1, string runwayId2)
        {
            this.runway = runway;
            this.reverseRunway = reverseRunway;

            // Set Runway scale
            float runwayScale = ((runway.widthFeet * 0.3048f) * 0.1f) / 2f - 0.5f;


            // Runways narrower than 100 feet hide their markings and numbers. Widths from 100 to
            // 200 feet map linearly onto a marking width of 8 to 12.
            float minWidthFeet = 100f;
            float maxWidthFeet = 200f;
            float minScale = 8f;
            float maxScale = 12f;

            if (runway.widthFeet < minWidthFeet)
            {
                runwayMarkings01.gameObject.SetActive(false);
                runwayMarkings02.gameObject.SetActive(false);
                runwayNumbers01.gameObject.SetActive(false);
                runwayNumbers02.gameObject.SetActive(false);
            }
            else
            {
                // Example: a 150-foot runway gives t = 0.5 and a marking width of 10. Anything
                // over 200 feet clamps to 12.
                float clampedWidthFeet = Mathf.Clamp(runway.widthFeet, minWidthFeet, maxWidthFeet);
                float t = Mathf.InverseLerp(minWidthFeet, maxWidthFeet, clampedWidthFeet);
                float adjustedScale = Mathf.Lerp(minScale, maxScale, t);

                runwayMarkings01.sizeDelta = new Vector2(adjustedScale, runwayMarkings01.sizeDelta.y);
                runwayMarkings02.sizeDelta = new Vector2(adjustedScale, runwayMarkings02.sizeDelta.y);

                runwayNumbers01.text = ReturnRunwaySubstrings(runwayId1);
                runwayNumbers02.text = ReturnRunwaySubstrings(runwayId2);
            }

            // Set the width curve
            AnimationCurve runwayWidthCurve = new AnimationCurve();
            // The same key at both ends gives a constant width. The width is feet converted to
            // metres, divided by ten, halved, minus 0.5, so a 150-foot runway gives about 1.79.
            runwayWidthCurve.AddKey(0, runwayScale);
            runwayWidthCurve.AddKey(1, runwayScale);
            lineRenderer.widthCurve = runwayWidthCurve;
        }

        private void Update()
        {
            if (!isTaxiMapActive.Value) return;

            UpdateRunway();
        }

        /// <summary>
        /// Formats a runway ID for display. Two-character IDs are returned as is;
        /// otherwise the third character is placed on a new line below the number.
        /// </summary>
        /// <param name="runwayId">The name of the runway.</param>
        /// <returns>The fully formatted runway name.</returns>
        private string ReturnRunwaySubstrings(string runwayId)
        {
            if (runwayId.Length == 2)
            {
                return runwayId;
            }

            // A three-character ID such as 27L becomes 27<br>L. Characters past the third are
            // dropped, and an ID shorter than two characters makes Substring throw.
            return runwayId.Substring(0, 2) + "<br>" + runwayId.Substring(2, 1);
        }

        // Updates everything related to the onscreen runway.
        private void UpdateRunway()
        {
            // Runway Ends
            Vector3 startPos = runway.ReturnStartPos(commonData.PlayerData, true); 
            // Uses the same feet-to-metres and divide-by-ten scale as the width. When there is no
            // reverse runway, the far end is projected this distance along the runway direction.
            float runwayLength = (runway.lengthFeet * 0.3048f) * 0.1f;
            Vector3 dirPrime = runway.ReturnRunwayDir(commonData.PlayerData);

            // Handle Second Runway ID
            Vector3 dirSecond = reverseRunway == null ? startPos + dirPrime * runwayLength : reverseRunway.ReturnStartPos(commonData.PlayerData, true); 

            // The line sits 3 units below the end positions, while the canvases sit 3 units above
            // them.
            lineRenderer.SetPosition(0, startPos - Vector3.up * 3f);
            lineRenderer.SetPosition(1, dirSecond - Vector3.up * 3f);

            float canvasOffset = 2f;

            // Runway Numbers and Headings
            runwayCanvas01.transform.position = startPos + Vector3.up * 3f + dirPrime * canvasOffset;
            // The first canvas is moved 2 units along the runway direction and faces that way.
            runwayCanvas01.transform.forward = dirPrime;

            // Runway Numbers and Headings 2
            Vector3 dirSecondInv = runway.ReturnInverseRunwayDir(commonData.PlayerData);
            // The far-end canvas takes the inverse direction for both its offset and its facing,
            // mirroring the first canvas.
            runwayCanvas02.transform.position = dirSecond + Vector3.up * 3f + dirSecondInv * canvasOffset;
            runwayCanvas02.transform.forward = dirSecondInv;
        }
    }
}
