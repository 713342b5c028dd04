using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// Radio list of the ATC interface: one button per player airport (or the closest airport when
    /// none is marked) and, for the chosen airport, its frequencies in one set per frequency type,
    /// followed by the centre frequency at the aircraft's position.
    /// </summary>
    public class AirportRadioListPanel : MonoBehaviour
    {
        /// <summary>
        /// One tunable frequency with the active runways it serves and, for a centre, its CPDLC
        /// logon code.
        /// </summary>
        [System.Serializable]
        public class RadioCommSetEntry
        {
            public string commValue;
            public List<string> runwaysPerComm = new List<string>();
            public string cpdlcLogonCode;
        }

        [SerializeField] private CommonData commonData;
        [SerializeField] private CanvasGroup canvasGroup;

        [Space]
        [SerializeField] private RadioCommsAirportButton airportButtonPrefab;
        [SerializeField] private Transform airportButtonHolder;
        [SerializeField] private AirportRadioCommHeader airportHeader;
        [SerializeField] private RadioCommSet radioCommSetPrefab;
        [SerializeField] private Transform commSetHolder;

        private readonly List<Airport> listedAirports = new List<Airport>();
        private bool isActive;

        private void Start()
        {
            // Starts closed, so the canvas is invisible and does not block input.
            SetInactive();
        }

        /// <summary>
        /// Toggle the panel open/closed. Opening lists the airports and shows the first one.
        /// </summary>
        public void TogglePanelState()
        {
            if (isActive) SetInactive();
            else SetActive();
        }

        public void SetInactive()
        {
            isActive = false;
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        /// <summary>
        /// Shows the frequencies of the airport at index in the button list
        /// </summary>
        /// <param name="index"> index of the airport button </param>
        public void OnAirportButtonClicked(int index)
        {
            if (index < 0 || index >= listedAirports.Count)
            {
                return;
            }

            var airport = listedAirports[index];
            airportHeader.Sync(airport.icaoId ?? string.Empty, airport.name ?? string.Empty);

            foreach (Transform t in commSetHolder)
            {
                Destroy(t.gameObject);
            }

            // Sets keep the order in which their frequency type first appears in the airport data.
            var setTypes = new List<Frequency>();
            var sets = new Dictionary<Frequency, List<RadioCommSetEntry>>();
            if (airport.comms != null)
            {
                foreach (var comm in airport.comms)
                {
                    // The centre is position based and is added below.
                    if (comm.frequency == Frequency.Center)
                    {
                        continue;
                    }

                    if (!sets.TryGetValue(comm.frequency, out var entries))
                    {
                        entries = new List<RadioCommSetEntry>();
                        sets.Add(comm.frequency, entries);
                        setTypes.Add(comm.frequency);
                    }

                    entries.Add(new RadioCommSetEntry
                    {
                        commValue = comm.commValue,
                        runwaysPerComm = airport.GetActiveRunwaysStringList(comm),
                        cpdlcLogonCode = string.Empty
                    });
                }
            }

            foreach (var type in setTypes)
            {
                string atisText = null;
                if (type == Frequency.ATIS) atisText = airport.atis.text;
                else if (type == Frequency.AWOS) atisText = airport.awos.text;

                var newSet = Instantiate(radioCommSetPrefab, commSetHolder);
                newSet.Sync(this, ReturnSetTitle(type), atisText, sets[type]);
            }

            AddCenterSet();
        }

        private void SetActive()
        {
            var playerAircraft = commonData.PlayerData.playerAircraft;
            // Without a player aircraft there is no airport to list, so the panel stays closed.
            if (playerAircraft == null)
            {
                return;
            }

            listedAirports.Clear();
            listedAirports.AddRange(commonData.AirportData.Airports.FindAll(x => x.isPlayerAirport));
            if (listedAirports.Count == 0)
            {
                var closest = playerAircraft.ReturnClosestAirport();
                if (closest != null)
                {
                    listedAirports.Add(closest);
                }
            }

            foreach (Transform t in airportButtonHolder)
            {
                Destroy(t.gameObject);
            }

            for (var i = 0; i < listedAirports.Count; i++)
            {
                var newButton = Instantiate(airportButtonPrefab, airportButtonHolder);
                newButton.Sync(this, i, listedAirports[i].icaoId);
            }

            isActive = true;
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;

            if (listedAirports.Count > 0)
            {
                OnAirportButtonClicked(0);
            }
        }

        /// <summary>
        /// The centre frequency at the aircraft's position, as the toolbar lists it: VFR flights
        /// get no logon code, and no centre at all in "EG" areas.
        /// </summary>
        private void AddCenterSet()
        {
            var playerAircraft = commonData.PlayerData.playerAircraft;
            if (playerAircraft == null)
            {
                return;
            }

            var position = playerAircraft.WorldPosition.worldCoord;
            var center = AirspaceData.GetCenterFrequencyAt(position, playerAircraft.AircraftData.Altitude, 0d);
            var isVfr = playerAircraft.AircraftStateFlags != null && playerAircraft.AircraftStateFlags.isVfr;
            if (center.IsEmpty || (isVfr && center.AreaCode != null && center.AreaCode.StartsWith("EG")))
            {
                return;
            }

            var logonCode = isVfr
                ? string.Empty
                : (string.IsNullOrEmpty(center.CpdlcLogonCode) ? AirspaceData.GetCpdlcLogonCodeAt(position) : center.CpdlcLogonCode);

            var entries = new List<RadioCommSetEntry>
            {
                new RadioCommSetEntry
                {
                    commValue = center.Frequency.ToString("F3", CultureInfo.InvariantCulture),
                    runwaysPerComm = new List<string>(),
                    cpdlcLogonCode = logonCode ?? string.Empty
                }
            };

            var newSet = Instantiate(radioCommSetPrefab, commSetHolder);
            newSet.Sync(this, center.CallSign, null, entries);
        }

        /// <summary>
        /// "ApproachDeparture" reads "Approach Departure"; all-capital names such as "ATIS" stay.
        /// </summary>
        private static string ReturnSetTitle(Frequency type)
        {
            return Regex.Replace(type.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }
    }
}
