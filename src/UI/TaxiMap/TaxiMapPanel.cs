/*
 * Runs the airport taxi map overlay. Opening it makes the panel clickable, picks the GA or non-GA
 * player icon, and rebuilds the runway, gate and airport labels when the closest airport differs
 * from the one already shown. The map camera arrives through a registration event, and LateUpdate
 * does nothing until it has. While the map is open, LateUpdate matches the camera's aspect to the
 * viewport, fades the panel in, projects labels and traffic clickers from world to viewport
 * positions, and sets label opacity from zoom curves. Update refreshes the Zulu clock each frame
 * and every 2 seconds enables the map button only on the ground.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace UI.TaxiMap {
    /// <summary>
    /// The airport taxi map overlay: places the player aircraft, traffic, gate and runway icons
    /// over the map camera's view and rebuilds the airport labels when the closest airport changes.
    /// Update additionally throttles the ground-contact check to every 2s.
    /// </summary>
    public class TaxiMapPanel : MonoBehaviour, IModalPanel
    {
        /// <summary>
        /// The button that opens the map; Update dims it to 0.2 opacity and disables its input
        /// while the aircraft is airborne.
        /// </summary>
        [SerializeField]
        private CanvasGroup mapButtonCg;

        [Header("Main References")]
        [SerializeField]
        private GameObject content;
        [SerializeField]
        private CanvasGroup canvasGroup;
        [SerializeField]
        private CommonData commonData;

        [Header("Taxi Icaos")]
        [SerializeField]
        private Transform taxiMapIcaoHolder;
        [SerializeField]
        private TaxiMapIcao taxiMapIcaoPrefab;
        [SerializeField]
        private CanvasGroup taxiMapIcaoCg;

        // The airport label instantiated for the airport being shown.
        private TaxiMapIcao taxiMapAirportIcao;
        /// <summary>
        /// Runway labels of the shown airport. BuildAirport clears and refills this list and also
        /// checks it to skip duplicate labels.
        /// </summary>
        private List<ITaxiMapSprite> taxiMapIcaos = new List<ITaxiMapSprite>();

        [Header("Airport Text")]
        [SerializeField]
        private Transform taxiMapAirportIcaoHolder;
        [SerializeField]
        private TaxiMapIcao taxiMapAirportIcaoPrefab;
        [SerializeField]
        private CanvasGroup taxiMapAirportCg;

        [Header("Gates")]
        [SerializeField]
        private Transform taxiMapGateNumberHolder;
        [SerializeField]
        private TaxiMapIcao taxiMapGateNumberPrefab;
        [SerializeField]
        private CanvasGroup taxiMapGateNumberCg;
        /// <summary>
        /// Gate labels of the shown airport, destroyed and recreated on each rebuild.
        /// </summary>
        private List<ITaxiMapSprite> taxiMapGates = new List<ITaxiMapSprite>();

        [Header("Viewport Communication")]
        [SerializeField]
        private RectTransform viewportRect;
        [SerializeField]
        private BoolValue isTaxiMapActive;
        [SerializeField]
        private TaxiMapRegistrationEvent onRegisterTaxiMap;
        [SerializeField]
        private RenderTexture renderTexture;
        [SerializeField]
        private FloatValue taxiMapZoomValueNormalized;

        [Header("Events")]
        [SerializeField]
        private VoidEvent onOpenTaxiMap;
        [SerializeField]
        private VoidEvent onCenterMap;
        [SerializeField]
        private VoidEvent onUncenterMap;
        /// <summary>
        /// Full opacity marks the map as centred and half opacity as uncentred; see CenterMapButton
        /// and SetUncenterMap.
        /// </summary>
        [SerializeField]
        private CanvasGroup centerMapCg;

        [Header("Player Aircraft")]
        [SerializeField]
        private RectTransform playerAircraftRect;
        [SerializeField]
        private GameObject playerAircraftNonGa;
        [SerializeField]
        private GameObject playerAircraftGa;

        [Header("Traffic Clickers")]
        [SerializeField]
        private TaxiMapTrafficClicker trafficClickerPrefab;
        [SerializeField]
        private Transform trafficClickerHolder;
        [SerializeField]
        private AircraftEvent onRegisterTaxiMapAircraft;
        [SerializeField]
        private AircraftEvent onUnregisterTaxiMapAircraft;

        /// <summary>
        /// Pairs a traffic aircraft with its clicker, so the clicker can be found and destroyed
        /// when that aircraft unregisters.
        /// </summary>
        private struct TrafficClicker
        {
            public Aircraft aircraft;
            public TaxiMapTrafficClicker clicker;
        }

        private List<TrafficClicker> trafficClickers = new List<TrafficClicker>();

        [Header("Taxi Info Panel")]
        [SerializeField]
        private GameObject trafficInfoPanel;
        [SerializeField]
        private TMPro.TextMeshProUGUI trafficInfoHeader;
        [SerializeField]
        private TMPro.TextMeshProUGUI trafficInfoText;

        [SerializeField]
        private TMPro.TextMeshProUGUI zuluTime;

        [Header("Animation Curves")]
        [SerializeField]
        private AnimationCurve icaoFadeCurve;
        [SerializeField]
        private AnimationCurve airportIcaoFadeCurve;
        [SerializeField]
        private AnimationCurve gateFadeCurve;

        private const float fadeInSpeed = 5f;
        private const float fadeOutSpeed = 15f;
        /// <summary>
        /// Panel opacity eased toward 1 in LateUpdate. SetInactive resets it to 0, so each opening
        /// fades in from transparent.
        /// </summary>
        private float alpha;

        /// <summary>
        /// Set once the map camera registers; LateUpdate needs targetCamera and skips all work
        /// until then.
        /// </summary>
        private bool isInitialized;
        private bool isActive;
        /// <summary>
        /// Unscaled time of the last ground check, so the 2s throttle keeps running even when the
        /// time scale is 0.
        /// </summary>
        private float checkGroundTimer;

        /// <summary>
        /// Airport whose labels currently exist; compared with the closest airport so reopening at
        /// the same airport doesn't rebuild them.
        /// </summary>
        private Airport showingAirport;

        private UnityEngine.Camera targetCamera;

        /// <summary>
        /// Toggle the map open/closed. Opening shows the panel and refreshes it for the current
        /// airport; closing hides it.
        /// </summary>
        public void TogglePanelState()
        {
            isActive = !isActive;
            if (isActive) SetActive();
            else SetInactive();
        }

        /// <summary>
        /// Marks the map as centred and raises onCenterMap. The onUncenterMap event later calls
        /// SetUncenterMap to dim this button again.
        /// </summary>
        public void CenterMapButton()
        {
            centerMapCg.alpha = 1.0f;
            onCenterMap.Invoke();
        }

        public void SetUncenterMap()
        {
            centerMapCg.alpha = 0.5f;
        }

        public void SetActive()
        {
            // With no player aircraft there is nothing to place and no airport to look up, so the
            // opening is skipped.
            if (!commonData.PlayerData.playerAircraft) return;

            bool isGa = commonData.PlayerData.playerAircraft.AircraftPerformanceData.isGA;
            playerAircraftNonGa.SetActive(!isGa);
            playerAircraftGa.SetActive(isGa);

            // The panel accepts input from here on, but its opacity only rises through the fade in
            // LateUpdate.
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
            isActive = true;
            isTaxiMapActive.SetValue(true);

            onOpenTaxiMap.Invoke();

            Airport closestAirport = commonData.PlayerData.playerAircraft.ReturnClosestAirport();

            // Only rebuild the labels when the closest airport has changed.
            if (showingAirport != closestAirport) {
                BuildAirport(closestAirport);
            }

            // Every opening resets the map to the centred state.
            CenterMapButton();
        }
        
        /// <summary>
        /// Hides the map at once with no fade: alpha and the canvas opacity go straight to 0 and
        /// input is blocked.
        /// </summary>
        public void SetInactive()
        {
            isActive = false;
            alpha = 0f;
            canvasGroup.alpha = 0f;

            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            isTaxiMapActive.SetValue(false);

            // Closing also dismisses any traffic info, so it doesn't reappear on the next opening.
            HideTrafficInfoPanel();
        }

        /// <summary>
        /// Fills the info panel for a traffic aircraft. A moving aircraft shows its departure,
        /// destination and airframe, plus an Arrival or Departure time line when the matching time
        /// is available.
        /// </summary>
        public void ShowTrafficInfoPanel(Aircraft aircraft)
        {
            trafficInfoPanel.SetActive(true);
            // Same departure and destination is treated as a parked aircraft; only the header and
            // a parked status are shown.
            if (aircraft.FlightPlan.planDepartureIcao == aircraft.FlightPlan.planDestinationIcao)
            {
                trafficInfoHeader.text = aircraft.AircraftData.Callsign + " " + aircraft.AircraftData.FlightNumber;
                trafficInfoText.text = $"<b>Status:</b> Parked";
                return;
            }
            
            // At the destination the arrival time and its flag are used, otherwise the departure
            // ones; the label follows the same choice.
            bool isAtDestination = aircraft.AircraftData.TrafficAtDestination;
            int displayZuluSeconds = isAtDestination
                ? aircraft.AircraftData.DisplayArrivalZuluSeconds
                : aircraft.AircraftData.DisplayDepartZuluSeconds;
            bool hasDisplayZulu = isAtDestination
                ? aircraft.AircraftData.HasDisplayArrivalZulu
                : aircraft.AircraftData.HasDisplayDepartZulu;
            string zuluLabel = isAtDestination ? "Arrival" : "Departure";
            
            trafficInfoHeader.text = aircraft.AircraftData.Callsign + " " + aircraft.AircraftData.FlightNumber;

            // display time
            string zuluDisplay = aircraft.AircraftData.IsParked
                ? StringUtilities.ZuluSecondsToTimeString(displayZuluSeconds)
                : "Departed";

            // Lines are joined with TextMeshPro <br> tags. When the aircraft is not parked, the
            // time line reads "Departure Time: Departed" instead of a clock time.
            StringBuilder infoBuilder = new StringBuilder();
            infoBuilder.Append("<b>Departure:</b> " + aircraft.FlightPlan.planDepartureIcao + "<br>");
            infoBuilder.Append("<b>Destination:</b> " + aircraft.FlightPlan.planDestinationIcao + "<br>");
            infoBuilder.Append("<b>Airframe:</b> " + aircraft.AircraftData.IcaoType);

            if (hasDisplayZulu)
            {
                infoBuilder.Append("<br><b>" + zuluLabel + " Time:</b> " + zuluDisplay);
            }
            
            trafficInfoText.text = infoBuilder.ToString();
        }

        public void HideTrafficInfoPanel()
        {
            trafficInfoPanel.SetActive(false);
        }

        /// <summary>
        /// Destroys every label of the previous airport, then creates runway labels from the
        /// taxi-map connections, one label per typed gate, and a single airport label.
        /// showingAirport is set first, so SetActive won't rebuild the same airport.
        /// </summary>
        private void BuildAirport(Airport airport)
        {
            // erase
            showingAirport = airport;
            if (taxiMapAirportIcao != null)
            {
                Destroy(taxiMapAirportIcao.RectTransform.gameObject);
            }
            
            foreach (ITaxiMapSprite t in taxiMapIcaos)
            {
                Destroy(t.RectTransform.gameObject);
            }
            taxiMapIcaos.Clear();

            foreach (ITaxiMapSprite t in taxiMapGates)
            {
                Destroy(t.RectTransform.gameObject);
            }
            taxiMapGates.Clear();
            
            // A connection is skipped when a label with the same text already lies within 10 world
            // units. So two "19R" entries 4 units apart make one label, while "19R" and "1L" at
            // the same spot make two.
            foreach (Pathing.AirportVisualizer.TaxiMapConnection runwayVisEntry in airport.airportInstance.AirportVisualizer.TaxiMapConnections)
            {
                bool isInRange = false;
                foreach (ITaxiMapSprite icao in taxiMapIcaos)
                {
                    if (Vector3.Distance(runwayVisEntry.worldPos.Position, icao.WorldPos.Position) < 10f)
                    {
                        if (icao.TextValue == runwayVisEntry.icao)
                        {
                            isInRange = true;
                            break;
                        }
                    }
                }

                if (isInRange) continue;

                TaxiMapIcao newIcao = Instantiate(taxiMapIcaoPrefab, Vector3.zero, Quaternion.identity, taxiMapIcaoHolder);
                newIcao.Sync(runwayVisEntry.icao, runwayVisEntry.worldPos);
                taxiMapIcaos.Add(newIcao);
            }

            foreach (GateDetails gateDetails in airport.airportInstance.Airport.gates)
            {
                // Gates typed None get no label.
                if (gateDetails.gateType == GateDetails.GateType.None) continue;
                
                TaxiMapIcao newGateIcao = Instantiate(taxiMapGateNumberPrefab, Vector3.zero, Quaternion.identity, taxiMapGateNumberHolder);
                // The first line is the gate type name, with both military types shown as
                // "Military"; the second line is the parsed gate name.
                var type = gateDetails.gateType.ToString();
                if (gateDetails.gateType == GateDetails.GateType.MilitaryCargo ||
                    gateDetails.gateType == GateDetails.GateType.MilitaryCombat)
                {
                    type = "Military";
                }
                var text = type + "<br>" + StringUtilities.ParseGateSampleName(
                               gateDetails.gateNumber,
                               gateDetails.gateName,
                               gateDetails.gateSuffix);
                newGateIcao.Sync(text, new WorldPosition(gateDetails.Position, commonData.PlayerData));
                taxiMapGates.Add(newGateIcao);
            }
            
            taxiMapAirportIcao = Instantiate(taxiMapAirportIcaoPrefab, Vector3.zero, Quaternion.identity, taxiMapAirportIcaoHolder);
            taxiMapAirportIcao.Sync(airport.icaoId, new WorldPosition(airport.WorldCoord, commonData.PlayerData));
        }

        /// <summary>
        /// Receives the map camera from the registration event and marks the panel ready for
        /// LateUpdate.
        /// </summary>
        private void RegisterTaxiMap(Camera targetCamera)
        {
            isInitialized = true;
            
            this.targetCamera = targetCamera;
        }
 
        private void Start()
        {
            // Starting the timer now delays the first ground check by 2 seconds.
            checkGroundTimer = Time.unscaledTime;

            // The panel starts hidden and non-interactive.
            SetInactive();
        }

        private void Update()
        {
            if (!commonData.PlayerData.playerAircraft) return;

            // Formats the sim's seconds of day as hours and minutes; for example, 49500 seconds
            // shows as "13:45Z".
            zuluTime.text = string.Format("{0:hh\\:mm}Z", TimeSpan.FromSeconds(commonData.PlayerData.simZuluSecondsOfDay));

            // Everything below runs at most once per 2 seconds of unscaled time.
            if (Time.unscaledTime - checkGroundTimer < 2f)
            {
                return;
            }
            checkGroundTimer = Time.unscaledTime;

            bool isOnGround = commonData.PlayerData.playerAircraft.AircraftData.IsOnGround;
            mapButtonCg.alpha = isOnGround ? 1f : 0.2f;
            mapButtonCg.interactable = isOnGround;
            mapButtonCg.blocksRaycasts = isOnGround;

            // Close the map once the aircraft is no longer on the ground.
            if (isActive && !isOnGround)
            {
                SetInactive();
            }
        }

        private void LateUpdate()
        {
            // Nothing is placed until the map camera has registered.
            if (!isInitialized) return;

            if (!isActive) return;

            // Setting the camera aspect from the viewport rect keeps projected positions aligned
            // with the image; an 800×400 viewport gives an aspect of 2.
            float viewportWidth = viewportRect.rect.width;
            float viewportHeight = viewportRect.rect.height;
            float viewportAspect = viewportWidth / viewportHeight;
            targetCamera.aspect = viewportAspect;

            // Past the early return isActive is true, so the target is 1 and the speed is 5. Each
            // frame alpha covers 5·deltaTime of the remaining gap, about 8% at 60 fps.
            float targetAlpha = isActive ? 1f : 0f;
            float speed = isActive ? fadeInSpeed : fadeOutSpeed;
            alpha = Mathf.Lerp(alpha, targetAlpha, Time.deltaTime * speed);
            canvasGroup.alpha = alpha;

            // Player Aircraft - just rotate
            SetSpriteWorldToScreen(playerAircraftRect, Vector3.zero);
            RotateSpriteByForwardDirection(playerAircraftRect, commonData.PlayerData.trueHeading);

            // Labels are repositioned only while their group is visible. Group opacities are
            // refreshed from the zoom value at the end of this method.
            if (taxiMapIcaoCg.alpha > 0)
            {
                for (int i = 0; i < taxiMapIcaos.Count; i++)
                {
                    ITaxiMapSprite icao = taxiMapIcaos[i];
                    
                    SetSpriteWorldToScreen(icao.RectTransform, icao.WorldPos);
                }
            }

            if (taxiMapGateNumberCg.alpha > 0)
            {
                for (int i = 0; i < taxiMapGates.Count; i++)
                {
                    ITaxiMapSprite icao = taxiMapGates[i];
                    
                    SetSpriteWorldToScreen(icao.RectTransform, icao.WorldPos);
                }
            }

            // Unity's object check, so a destroyed airport label is skipped as well as a missing
            // one.
            if (taxiMapAirportIcao)
            {
                SetSpriteWorldToScreen(taxiMapAirportIcao.RectTransform, taxiMapAirportIcao.WorldPos);
            }

            for (int i = 0; i < trafficClickers.Count; i++)
            {
                TrafficClicker tClicker = trafficClickers[i];
                Aircraft aircraft = tClicker.aircraft;
                // Destroyed aircraft test false under Unity's object check and are skipped.
                if (!aircraft) continue;
                WorldPosition aircraftWorld = aircraft.WorldPosition;
                SetSpriteWorldToScreen(tClicker.clicker.ThisRect, aircraftWorld);
            }
            
            // Each curve maps the shared zoom value to the opacity of one label group.
            float zoomNormalized = taxiMapZoomValueNormalized.Value;

            taxiMapIcaoCg.alpha = icaoFadeCurve.Evaluate(zoomNormalized);
            taxiMapAirportCg.alpha = airportIcaoFadeCurve.Evaluate(zoomNormalized);
            taxiMapGateNumberCg.alpha = gateFadeCurve.Evaluate(zoomNormalized);
        }
        

        private void RotateSpriteByForwardDirection(RectTransform targetRect, float heading)
        {
            // UI Z rotation turns counterclockwise while heading turns clockwise, hence the minus
            // sign; a heading of 90 turns an up-pointing icon to face right.
            targetRect.rotation = Quaternion.Euler(0, 0, -heading);
        }

        private void SetSpriteWorldToScreen(RectTransform targetRect, WorldPosition worldPos)
        {
            SetSpriteWorldToScreen(targetRect, worldPos.Position);
        }
        
        /// <summary>
        /// Viewport coordinates run 0 to 1 from the bottom-left and are scaled by the rect size. A
        /// point at viewport (0.5, 0.25) in an 800×400 rect is placed at (400, 100).
        /// </summary>
        private void SetSpriteWorldToScreen(RectTransform targetRect, Vector3 position)
        {
            // Transform the 3D position to viewport, which accounts for camera rotation
            Vector3 viewportPos = targetCamera.WorldToViewportPoint(position);

            // Convert viewport coordinates to anchored position
            float iW = viewportRect.rect.size.x * viewportPos.x;
            float iH = viewportRect.rect.size.y * viewportPos.y;
            targetRect.anchoredPosition = new Vector2(iW, iH);
        }

        /// <summary>
        /// An aircraft already in the list is ignored, so a repeated register event doesn't create
        /// a second clicker.
        /// </summary>
        private void RegisterTrafficAircraft(Aircraft aircraft)
        {
            if (trafficClickers.FindIndex(x => x.aircraft == aircraft) != -1)
            {
                // already registered
                return;
            }
            
            TaxiMapTrafficClicker newClicker = Instantiate(trafficClickerPrefab, Vector3.zero, Quaternion.identity, trafficClickerHolder);
            newClicker.Sync(this, aircraft);

            TrafficClicker newTrafficClicker = new TrafficClicker()
            {
                aircraft = aircraft,
                clicker = newClicker
            };
            trafficClickers.Add(newTrafficClicker);
        }

        /// <summary>
        /// Unknown aircraft are ignored; otherwise the clicker's object is destroyed and its entry
        /// removed.
        /// </summary>
        private void UnregisterTrafficAircraft(Aircraft aircraft)
        {
           int index = trafficClickers.FindIndex(x => x.aircraft == aircraft);
           if (index == -1)
           {
               // not registered
               return;
           }
           
           Destroy(trafficClickers[index].clicker.gameObject);
           trafficClickers.RemoveAt(index);
        }

        /// <summary>
        /// Each subscription is undone in OnDisable, so registrations raised while the panel is
        /// disabled are not received.
        /// </summary>
        private void OnEnable()
        {
            onRegisterTaxiMap.OnEvent += RegisterTaxiMap;
            onUncenterMap.OnEvent += SetUncenterMap;
            onRegisterTaxiMapAircraft.OnEvent += RegisterTrafficAircraft;
            onUnregisterTaxiMapAircraft.OnEvent += UnregisterTrafficAircraft;
        }

        private void OnDisable()
        {
            onRegisterTaxiMap.OnEvent -= RegisterTaxiMap;
            onUncenterMap.OnEvent -= SetUncenterMap;
            onRegisterTaxiMapAircraft.OnEvent -= RegisterTrafficAircraft;
            onUnregisterTaxiMapAircraft.OnEvent -= UnregisterTrafficAircraft;
        }
    }
}
