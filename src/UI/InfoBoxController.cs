/*
 * Fills a panel with info boxes from event payloads and mirrors the same data to the toolbar
 * server. Each payload either clears everything, replaces what is shown, or appends to it. Each
 * new box gets a running index for numbering and colour and a per-batch delay for its staggered
 * slide-in. Separately, Update polls about every half second for a wake hold on the player's
 * assigned runway. It keeps one extra box showing the wake letter and a countdown, creates it on
 * first need, updates its text afterwards, and removes it when the hold ends. The wake box is
 * never added to toolbarMirror.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UI
{
    public class InfoBoxController : MonoBehaviour
    {
        [SerializeField] private InfoBoxItem infoBoxPrefab;
        [SerializeField] private Transform infoBoxHolder;
        [SerializeField] private GameObject title;
        [SerializeField] private InfoBoxItemEvent onUpdateInfoBoxItems;

        [Space]
        [SerializeField] private CommonData commonData;

        /// <summary>
        /// The running count of boxes created since the last reset. It is shared by event boxes and
        /// the wake box, and reset by clearItems and by non-additive syncs.
        /// </summary>
        private int index;
        
        // Mirror of what the toolbar should currently show. Cleared/rebuilt
        // in lockstep with the panel's InfoBoxItem children so a re-sync replaces
        // (rather than double-counts) information.
        private readonly List<AICommunicationSystem.InfoBoxItemData.InfoBoxData>
            toolbarMirror = new List<AICommunicationSystem.InfoBoxItemData.InfoBoxData>();

        // Persistent wake hold notice; evaluated on its own poll timer.
        private const float wakePollInterval = 0.5f;
        /// <summary>
        /// The time of the last wake poll. Starting at 0, the first poll runs once Time.time
        /// reaches 0.5 s.
        /// </summary>
        private float wakePollStartTime;
        /// <summary>
        /// The single wake box this controller owns; null means it must be created on the next poll
        /// that finds a hold.
        /// </summary>
        private InfoBoxItem wakeItem;

        public void SetCommonData(CommonData data) => commonData = data;

        /// <summary>
        /// Unlike a clearItems payload, this leaves index and the title object as they are.
        /// </summary>
        public void ClearInfoBoxes()
        {
            DestroyChildren();
            toolbarMirror.Clear();
            PushToolbarMirror();
        }

        private void UpdateInfoBoxItems(AICommunicationSystem.InfoBoxItemData infoBoxItemData)
        {
            // clearItems takes precedence over the item list and shows the title again because the
            // panel is now empty.
            if (infoBoxItemData.clearItems)
            {
                DestroyChildren();
                title.SetActive(true);
                index = 0;
                toolbarMirror.Clear();
                PushToolbarMirror();
                return;
            }

            // A non-additive sync is a full replace: clear what's showing and
            // mirror first so re-syncing the same thing never duplicates.
            if (!infoBoxItemData.additive)
            {
                DestroyChildren();
                index = 0;
                toolbarMirror.Clear();
            }

            // The delay restarts for each batch while index continues across additive batches. Two
            // existing boxes plus an additive batch of two give indices 3 and 4 with delays 1 and
            // 2.
            int delayOffset = 0;

            foreach (AICommunicationSystem.InfoBoxItemData.InfoBoxData data in infoBoxItemData.infoBoxItems)
            {
                InfoBoxItem item = Instantiate(infoBoxPrefab, infoBoxHolder);

                string localizedTitle = data.title;
                string localizedInfo = data.info;

                item.Sync(localizedTitle, localizedInfo, ++index, ++delayOffset);
                toolbarMirror.Add(data);
            }

            title.SetActive(false);
            PushToolbarMirror();
        }

        private void PushToolbarMirror()
        {
            // Without a live toolbar server the mirror is only kept locally.
            if (Singleton<ToolbarServer>.exists) Singleton<ToolbarServer>.main.UpdateInfoBoxes(toolbarMirror);
        }

        private void DestroyChildren()
        {
            foreach (Transform child in infoBoxHolder)
            {
                // Only InfoBoxItem children are destroyed, so other objects under the holder stay.
                if (child.GetComponent<InfoBoxItem>() == null) continue;

                Destroy(child.gameObject);
            }

            // The wake box is an InfoBoxItem child and was destroyed above, so the reference is
            // cleared and the next poll with a hold creates a new one.
            wakeItem = null;
        }

        private void EvaluateWakeHoldBox()
        {
            if (!TryGetPlayerWakeHold(out char sizeLetter, out float remainingSeconds))
            {
                // Condition cleared — vacate the owned box.
                ClearWakeBox();
                return;
            }

            string localizedTitle = $"Wake {sizeLetter}";
            string localizedInfo = FormatCountdown(remainingSeconds);

            if (wakeItem == null)
            {
                // First display creates the box; later polls only update its text.
                wakeItem = Instantiate(infoBoxPrefab, infoBoxHolder);
                // It is given delay index 1, so it slides in after one step whatever batch is
                // showing.
                wakeItem.Sync(localizedTitle, localizedInfo, ++index, 1);
                title.SetActive(false);
                return;
            }

            // Later polls only change the text, so the countdown updates without replaying the
            // slide-in.
            wakeItem.SetText(localizedTitle, localizedInfo);
        }

        private void ClearWakeBox()
        {
            if (wakeItem == null)
            {
                return;
            }

            Destroy(wakeItem.gameObject);
            wakeItem = null;
        }

        private bool TryGetPlayerWakeHold(out char sizeLetter, out float remainingSeconds)
        {
            sizeLetter = ' ';
            remainingSeconds = 0f;

            // Any missing link from data to aircraft to state flags to airport controller counts
            // as no hold, so the box is removed.
            if (commonData == null || commonData.PlayerData == null) return false;
            PlayerAircraft playerAircraft = commonData.PlayerData.playerAircraft;
            if (playerAircraft == null) return false;
            // Only a pending hold short or line up and wait on an assigned
            // runway counts as a wake hold.
            AircraftStateFlags stateFlags = playerAircraft.AircraftStateFlags;
            if (stateFlags == null) return false;
            // At least one of the two instructions must be pending, and there must also be an
            // assigned runway.
            if (!stateFlags.holdShortRunwayInstruction && !stateFlags.lineupAndWaitInstruction) return false;
            if (!stateFlags.HasAssignedRunway) return false;

            AirportInstance airportInstance = playerAircraft.RegisteredAirport;
            if (airportInstance == null || airportInstance.RunwayController == null) return false;

            // The runway controller decides whether a hold applies for this aircraft's wake type,
            // and returns the wake category and the seconds remaining.
            if (!airportInstance.RunwayController.TryGetWakeHold(
                    stateFlags.assignedRunway,
                    playerAircraft.AircraftData.AirframeWakeType,
                    out AircraftData.WakeDesignation wake,
                    out remainingSeconds)) return false;

            sizeLetter = WakeLetter(wake);
            return true;
        }

        // Derive the wake letter from the enum at compose time.
        private static char WakeLetter(AircraftData.WakeDesignation wake)
        {
            switch (wake)
            {
                case AircraftData.WakeDesignation.Super: return 'S';
                case AircraftData.WakeDesignation.Heavy: return 'H';
                case AircraftData.WakeDesignation.Medium: return 'M';
                // Any category other than the three named ones shows as L.
                default: return 'L';
            }
        }

        private static string FormatCountdown(float seconds)
        {
            // The value is rounded up so the display never shows zero while time remains. 65.2 s
            // becomes 66, shown as "1:06"; 0.4 s shows "0:01".
            int total = Mathf.CeilToInt(seconds);
            int minutes = total / 60;
            int remainder = total % 60;
            return $"{minutes}:{remainder:00}";
        }

        private void Update()
        {
            // Limits wake evaluation to about once every 0.5 s instead of every frame.
            if (Time.time - wakePollStartTime < wakePollInterval) return;

            wakePollStartTime = Time.time;
            EvaluateWakeHoldBox();
        }

        private void OnEnable()
        {
            onUpdateInfoBoxItems.OnEvent += UpdateInfoBoxItems;
        }

        private void OnDisable()
        {
            onUpdateInfoBoxItems.OnEvent -= UpdateInfoBoxItems;
            // Only the reference is dropped. The old object stays under the holder until a later
            // DestroyChildren removes it, and the next poll with a hold makes a new box.
            wakeItem = null;
        }
    }
}
