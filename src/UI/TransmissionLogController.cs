using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// The transmission log of the ATC interface: every logged transmission becomes a message
    /// bubble and is passed to the toolbar's log. It listens from Awake to OnDestroy, so lines
    /// logged while another window is showing are kept.
    /// </summary>
    public class TransmissionLogController : MonoBehaviour
    {
        [SerializeField] private LogEvent onLogCommunication;
        [SerializeField] private MessageLog messageLogPrefab;
        [SerializeField] private Transform logHolder;
        [SerializeField] private ScrollRect scrollRect;

        private void Awake()
        {
            onLogCommunication.OnEvent += OnLogTransmission;
        }

        private void OnDestroy()
        {
            onLogCommunication.OnEvent -= OnLogTransmission;
        }

        /// <summary>
        /// Removes every message from the log
        /// </summary>
        public void ClearAllLogs()
        {
            foreach (Transform t in logHolder)
            {
                Destroy(t.gameObject);
            }
        }

        private void OnLogTransmission(string value, TransmissionLogType logType, bool toPlayer)
        {
            var isCpdlc = logType == TransmissionLogType.CPDLC_ATC || logType == TransmissionLogType.CPDLC_Pilot;

            var newLog = Instantiate(messageLogPrefab, logHolder);
            newLog.Sync(value, isCpdlc, toPlayer);

            // The newest message is at the bottom, so the view follows it.
            scrollRect.verticalNormalizedPosition = 0f;

            // The toolbar labels a line by its source and turns ATC lines not meant for the
            // player into traffic lines itself.
            if (Singleton<ToolbarServer>.exists)
            {
                Singleton<ToolbarServer>.main.AddLogMessage(logType.ToString(), value, toPlayer);
            }
        }
    }
}
