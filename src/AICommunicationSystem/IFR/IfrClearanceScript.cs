using System.Linq;
using System.Text;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Generates a script that instructs the aircraft to depart IFR.
    /// 
    /// `gaveAtisIndex` is whether the aircraft has read back its ATIS index to the controller. Set to false if there was
    /// no ATIS.
    /// 
    /// `atisPhonetic` is the phonetic alphabet of the ATIS index ("Bravo").
    /// 
    /// `atisLetter` is the letter of the ATIS index ("B").
    /// </summary>
    public class IfrClearanceScript : ScriptGenerator
    {
        // Common Data
        private CommonData commonData;

        // Boolean set at the end whether this script spoke the ground or tower comms
        private bool spokeGroundTower = false;

        // All frequency comms
        private TextSpeakPhrase departureComm;
        /// <summary>
        /// Ground frequency phrase at full length; only assigned when the departure airport has a
        /// ground frequency, and every read of it is guarded by hasGroundComm.
        /// </summary>
        private TextSpeakPhrase groundComm;
        /// <summary>
        /// Same ground frequency built with the extra trailing true argument; it appears only in
        /// the shorter readbacks chosen when the controller's comms are busy.
        /// </summary>
        private TextSpeakPhrase groundCommShort;
        /// <summary>
        /// Tower frequency phrase, assigned only when the airport has a tower frequency; used for
        /// the handoff when there is no ground frequency, or for hold-for-release reporting.
        /// </summary>
        private TextSpeakPhrase towerComm;
        private TextSpeakPhrase towerCommShort;
        /// <summary>
        /// Handoff sentence the controller adds after "readback correct"; in the hold-for-release
        /// case the pilot also reads it back.
        /// </summary>
        private TextSpeakPhrase groundFull;
        /// <summary>
        /// Departure sentence placed just before "Squawk" in every FAA clearance; it stays empty
        /// when neither a departure nor a center frequency can be found, so that sentence drops
        /// out.
        /// </summary>
        private TextSpeakPhrase departureFullController;
        /// <summary>
        /// Pilot's version of the departure sentence; it differs from the controller's only in the
        /// "with me" / "with you" case and is otherwise the same object.
        /// </summary>
        private TextSpeakPhrase departureFullPilot;

        // Airport that aircraft is departing from
        private Airport departureAirport;

        // The name of the controller
        private string commName;

        // ATIS acknowledgement phrase
        private TextSpeakPhrase thanksForAtis = new TextSpeakPhrase(string.Empty);

        // Expect runway phrase
        private TextSpeakPhrase tsNewRunwayAppend = new TextSpeakPhrase(string.Empty);

        // Information about the departure airport, destination airport, squawk
        private string destIcao;
        /// <summary>
        /// Departure and destination ICAO codes copied from the flight plan; the departure code
        /// drives every frequency lookup.
        /// </summary>
        private string departIcao;
        /// <summary>
        /// Formatted destination name; ICAO clearances use it as is.
        /// </summary>
        private string destName;
        /// <summary>
        /// Destination name as spoken in FAA clearances, always ending in " airport".
        /// </summary>
        private string destNameFaa;
        /// <summary>
        /// Squawk code from the flight plan, spoken at the end of every clearance and checked by a
        /// numeric-exact evaluator.
        /// </summary>
        private string squawk;

        // Comm information about FAA controller
        private bool hasGroundComm;
        /// <summary>
        /// Tower flag from the departure airport; ground takes priority over tower in the handoff,
        /// the readbacks, the evaluators and the auto-tune.
        /// </summary>
        private bool hasTowerComm;
        /// <summary>
        /// True when the airport has either a departure or a combined approach/departure frequency;
        /// guards every use of departureComm.
        /// </summary>
        private bool hasDepartureComm;

        /// <summary>
        /// Chooses between acknowledging the pilot's ATIS letter and asking the pilot to confirm
        /// the current one.
        /// </summary>
        private bool gaveAtisIndex;
        /// <summary>
        /// When false for a player aircraft, a callsign-verification step is inserted ahead of the
        /// clearance.
        /// </summary>
        private bool skipCallsignCheck;
        /// <summary>
        /// Spoken form of the ATIS index, used only in the speak half of the acknowledgement
        /// phrases.
        /// </summary>
        private string atisPhonetic;
        /// <summary>
        /// Written form of the ATIS index, used only in the text half of the acknowledgement
        /// phrases.
        /// </summary>
        private string atisLetter;

        /// <summary>
        /// Constructs the class. See class summary for more info.
        /// </summary>
        public IfrClearanceScript(
            Aircraft targetAircraft,
            ControllerAI ControllerAI,
            bool isProxy,
            bool gaveAtisIndex,
            string atisPhonetic,
            string atisLetter,
            bool skipCallsignCheck = false) : base(targetAircraft, ControllerAI, isProxy)
        {
            // The constructor only stores arguments; all lookups against ControllerAI and the
            // flight plan are deferred until GenerateScript runs.
            this.gaveAtisIndex = gaveAtisIndex;
            this.atisPhonetic = atisPhonetic;
            this.atisLetter = atisLetter;
            this.skipCallsignCheck = skipCallsignCheck;
        }

        /// <summary>
        /// Generates the script.
        /// </summary>
        public override Script GenerateScript()
        {
            // Set common data and controller name
            commonData = ControllerAI.CommonData;
            // The controller name is spoken right after the callsign at the start of every
            // clearance, in both FAA and ICAO wording.
            commName = ControllerAI.CommDetails.commName;

            // Whether to issue the clearance here instead of delivery
            var issueClearanceInGround = TargetAircraft.FlightPlan.holdForRelease;

            // Add full callsign communication
            var script = new Script(OnScriptComplete);

            // Only player aircraft that have not yet been verified get the callsign check; AI
            // aircraft go straight to the clearance. The Script was created with OnScriptComplete
            // as its callback, so the handoff tuning runs when the whole script ends.
            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                // This evaluator communication is added before any clearance communication, so it
                // is the first item in the script. It carries a verification script built around
                // this generator.
                var evalCom = script.NewEvaluatorCommunication(true);
                // newScript refers to this same instance rather than a copy, so the flag below is
                // set on this generator.
                var newScript = this;
                // Any later GenerateScript call on this instance therefore skips this block, so
                // the verification step is not nested again.
                newScript.skipCallsignCheck = true;
                evalCom.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft,
                    ControllerAI,
                    IsProxy,
                    newScript,
                    new TextSpeakPhrase("Aircraft calling for clearance, say callsign."));
            }

            // Store destination and origin airport information
            destIcao = TargetAircraft.FlightPlan.planDestinationIcao;
            // The departure ICAO code drives the frequency lookups and the departureAirport lookup
            // below.
            departIcao = TargetAircraft.FlightPlan.planDepartureIcao;
            destName = WordConverter.FormatAirportName(commonData.AirportData.AirportsByIcao[destIcao].name);
            // Case-insensitive check. For example, "Springfield" becomes "Springfield airport",
            // while "Springfield Airport" is left unchanged, so the word never appears twice.
            destNameFaa = destName.EndsWith(" airport", System.StringComparison.OrdinalIgnoreCase) ? destName : $"{destName} airport";
            // The squawk is stored as a string and inserted verbatim into every clearance,
            // readback and evaluator.
            squawk = TargetAircraft.FlightPlan.squawkCode;
            // Nearly everything later depends on this airport: its frequency flags, its departure
            // frequency type and its region, which is passed to every altitude formatter.
            departureAirport = commonData.AirportData.ReturnAirportByIcao(departIcao);

            // Configure departure SID and regenerate runway if no new runway was assigned
            if (!TargetAircraft.AircraftStateFlags.stateNewRunwayInIfrClearance)
            {
                // When the clearance already carries a new runway, this regeneration is skipped
                // and the runway is announced through the "Expect runway" clause built further
                // down instead.
                FlightPlanningUtilities.main.SetupDepartureRegeneration(
                    departureAirport,
                    TargetAircraft,
                    false,
                    false);
            }

            // Configure departure communications
            hasDepartureComm = departureAirport.hasDepartureFrequency || departureAirport.hasApproachDepartureFrequency;
            // Computed even when the airport has no departure frequency, because the comparison
            // with the controller's own frequency below uses it either way.
            var departTxsFrequency = departureAirport.GetDepartureFrequencyType();
            // The departure phrase is built with the flight plan's departure runway, while the
            // ground and tower phrases below use the aircraft's assigned runway.
            if (hasDepartureComm)
            {
                departureComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                    departIcao,
                    departTxsFrequency,
                    ControllerAI.Region,
                    commonData,
                    TargetAircraft.FlightPlan.planDepartRunway);
            }

            // True when the controller issuing the clearance is itself on the departure frequency,
            // so the pilot stays on the same frequency.
            var departureControllerIsDepartureFrequency = ControllerAI.CommDetails.frequency == departTxsFrequency;
            // A center controller also keeps the aircraft, which gives the same "with me" wording.
            var departureControllerIsCenter = ControllerAI.IsCenter;

            // The departure sentence is chosen in priority order: the controller keeps the
            // aircraft, then the airport's departure frequency, then the center frequency at the
            // aircraft's position.
            if (departureControllerIsDepartureFrequency || departureControllerIsCenter)
                {
                    // The controller says "Departure with me." and the pilot reads back "Departure
                    // with you.", which is why two separate fields exist.
                    departureFullController = new TextSpeakPhrase("Departure with me.");
                    departureFullPilot = new TextSpeakPhrase("Departure with you.");
                }
                else if (hasDepartureComm)
                {
                    // For example, with a departure frequency text of "124.350", this gives
                    // "Departure frequency 124.350."
                    departureFullController = new TextSpeakPhrase(
                        $"Departure frequency {departureComm.text}.",
                        $"Departure frequency {departureComm.speak}.");
                    // The pilot reads back exactly the controller's wording here.
                    departureFullPilot = departureFullController;
                }
                else
                {
                    // Determine The Departure center frequency, regardless of if departure exists at the airport or not.
                    var freqCenter = AirspaceData.GetCenterFrequencyAt(
                        TargetAircraft.WorldPosition.worldCoord,
                        TargetAircraft.AircraftData.Altitude);

                    // No center frequency was found at the aircraft's position and altitude, so
                    // the departure sentence is omitted from both transmissions.
                    if (freqCenter.IsEmpty)
                    {
                        departureFullController = new TextSpeakPhrase(string.Empty);
                        departureFullPilot = new TextSpeakPhrase(string.Empty);
                    }
                    else
                    {
                        // The center frequency is converted from its string form into text and
                        // speak forms, using the controller's region.
                        var centerCommText =
                        StringUtilities.ReturnTextSpeakFrequencyByComm(
                            freqCenter.Frequency.ToString(),
                            ControllerAI.Region);

                        // This has the same wording as the airport departure case, so the pilot
                        // does not hear a difference between an airport departure frequency and a
                        // center frequency.
                        departureFullController = new TextSpeakPhrase(
                            $"Departure frequency {centerCommText.text}.",
                            $"Departure frequency {centerCommText.speak}.");

                        // As with the airport departure case, the pilot reads back the
                        // controller's phrase.
                        departureFullPilot = departureFullController;
                    }
                }

            // Configure ground communications
            hasGroundComm = departureAirport.hasGroundFrequency;
            // Ground and tower availability are taken only from the departure airport, not from
            // the controller.
            hasTowerComm = departureAirport.hasTowerFrequency;
            // Full-length ground phrase, used in the handoff sentence and the non-busy readbacks.
            if (hasGroundComm)
                groundComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                    departIcao,
                    Frequency.Ground,
                    ControllerAI.Region,
                    commonData,
                    TargetAircraft.AircraftStateFlags.assignedRunway);
            // Short ground phrase, built with the trailing true argument, used only in the
            // busy-comms readbacks.
            if (hasGroundComm)
                groundCommShort = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                    departIcao,
                    Frequency.Ground,
                    ControllerAI.Region,
                    commonData,
                    TargetAircraft.AircraftStateFlags.assignedRunway,
                    true);
            // Full-length tower phrase, used for the handoff when there is no ground frequency and
            // for hold-for-release reporting.
            if (hasTowerComm)
                towerComm = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                    departIcao,
                    Frequency.Tower,
                    ControllerAI.Region,
                    commonData,
                    TargetAircraft.AircraftStateFlags.assignedRunway);
            // Short tower phrase, used only in the busy-comms readbacks.
            if (hasTowerComm)
                towerCommShort = StringUtilities.ReturnTextSpeakFrequencyByAirport(
                    departIcao,
                    Frequency.Tower,
                    ControllerAI.Region,
                    commonData,
                    TargetAircraft.AircraftStateFlags.assignedRunway,
                    true);
            // GA aircraft get "start or taxi" in all three variants; other aircraft get "push or
            // start", a long form "pushback or engine start", and a capitalised form for the start
            // of a sentence.
            var pushOrStart = TargetAircraft.AircraftPerformanceData.isGA ? "start or taxi" : "push or start";
            var pushOrStartLong = TargetAircraft.AircraftPerformanceData.isGA ? "start or taxi" : "pushback or engine start";
            var pushAndStart = TargetAircraft.AircraftPerformanceData.isGA ? "Start or taxi" : "Push or start";

            // Configure ground or tower inference
            spokeGroundTower = true;
            // There are three outcomes. Hold-for-release builds a release instruction, even when
            // the controller is center. Center without hold-for-release gives no handoff. Anything
            // else hands the aircraft to ground or tower.
            if (ControllerAI.IsCenter || issueClearanceInGround)
            {
                // Hold-for-release means the clearance is issued here together with the release
                // instruction.
                if (issueClearanceInGround)
                {
                    // Uses the controller's airport when there is one, otherwise the airport
                    // closest to the aircraft; it is needed only to look up the name of the
                    // facility to report to.
                    var ao = ControllerAI.Airport ?? TargetAircraft.ReturnClosestAirport();
                    // Defaults to an empty phrase, so the "with ..." part is left out unless the
                    // controller is on the clearance frequency and a tower or departure frequency
                    // exists.
                    var depComm = new TextSpeakPhrase();
                    var fromWho = string.Empty;
                    // The facility to report to is named only when the clearance comes from a
                    // clearance-delivery frequency.
                    if (ControllerAI.CommDetails.frequency == Frequency.Clearance)
                    {
                        if (hasTowerComm)
                        {
                            // Tower is preferred over departure as the facility to report holding
                            // short to.
                            var commDetails = ao.ReturnCommDetailsByFrequency(Frequency.Tower, TargetAircraft.AircraftStateFlags.assignedRunway);
                            fromWho = WordConverter.ConvertFrequencyName(commDetails.commName, ao, commDetails, ao.region, false);
                            depComm = towerComm;
                        }
                        else if (hasDepartureComm)
                        {
                            var commDetails = ao.ReturnCommDetailsByFrequency(departureAirport.GetDepartureFrequencyType(), TargetAircraft.AircraftStateFlags.assignedRunway);
                            fromWho = WordConverter.ConvertFrequencyName(commDetails.commName, ao, commDetails, ao.region, false);
                            // The departure facility's name gets " departure" appended; for
                            // example, "City" becomes "City departure".
                            fromWho += " departure";
                            depComm = departureComm;
                        }
                    }

                    // The runway comes from the flight plan's departure runway, through
                    // ReturnTsRunway.
                    var rwy = ReturnTsRunway();
                    // The phrase has a leading space so it can follow "Hold for release.". For
                    // example, with runway 27L, fromWho "City" and a tower frequency of 118.300,
                    // it reads " Report holding short runway 27L with City 118.300."; with no
                    // depComm it stops after the runway.
                    var tsfrequency = string.IsNullOrEmpty(depComm.text)
                        ? new TextSpeakPhrase($" Report holding short runway {rwy.text}.",
                            $" Report holding short runway {rwy.speak}.")
                        : new TextSpeakPhrase($" Report holding short runway {rwy.text} with {fromWho} {depComm.text}.",
                            $" Report holding short runway {rwy.speak} with {fromWho} {depComm.speak}.");

                    // This gives, for example, "Push or start at pilot's discretion. Hold for
                    // release. Report holding short runway 27L." The text and speak halves are
                    // built separately from the matching halves of tsfrequency.
                    groundFull = new TextSpeakPhrase($"{pushAndStart} at pilot's discretion. Hold for release." + tsfrequency.text,
                        $"{pushAndStart} at pilot's discretion. Hold for release." + tsfrequency.speak);
                }
                else
                {
                    // A center controller without hold-for-release gives no handoff. Clearing the
                    // flag makes OnScriptComplete return early and skips the pilot acknowledgement
                    // below.
                    spokeGroundTower = false;
                    // An empty groundFull leaves the closing call as just the callsign and
                    // "readback correct.".
                    groundFull = new TextSpeakPhrase(string.Empty);
                }
            }
            else
            {
                if (IsProxy)
                {
                    groundFull = new TextSpeakPhrase("Pushback with me.");
                }
                else
                {
                    if (hasGroundComm)
                    {
                        // UnityEngine.Random.Range with integer arguments excludes the upper
                        // bound, so this returns 0 or 1 and picks the short or long wording with
                        // even odds.
                        groundFull = UnityEngine.Random.Range(0, 2) == 0
                            ? new TextSpeakPhrase($"Contact ground {groundComm.text} when ready for {pushOrStart}.",
                                $"Contact ground {groundComm.speak} when ready for {pushOrStart}.")
                            : new TextSpeakPhrase(
                                $"Contact ground {groundComm.text} when ready for {pushOrStartLong}.",
                                $"Contact ground {groundComm.speak} when ready for {pushOrStartLong}.");
                    }
                    else if (hasTowerComm)
                    {
                        // With no ground frequency, the same 50/50 choice is made, naming tower
                        // instead.
                        groundFull = UnityEngine.Random.Range(0, 2) == 0
                            ? new TextSpeakPhrase($"Contact tower {towerComm.text} when ready for {pushOrStart}.",
                                $"Contact tower {towerComm.speak} when ready for {pushOrStart}.")
                            : new TextSpeakPhrase(
                                $"Contact tower {towerComm.text} when ready for {pushOrStartLong}.",
                                $"Contact tower {towerComm.speak} when ready for {pushOrStartLong}.");
                    }
                    else
                    {
                        // With neither ground nor tower, the aircraft is released directly at the
                        // pilot's discretion.
                        groundFull = new TextSpeakPhrase($"{pushAndStart} at pilot's discretion.");
                    }
                }
            }

            // Determine whether to say "thanks for ..." phrase.
            if (gaveAtisIndex)
            {
                // Range(0, 6) yields 0 to 5, so an acknowledgement is added about one time in six;
                // otherwise thanksForAtis keeps its current value.
                if (UnityEngine.Random.Range(0, 6) == 0)
                {
                    // kase is 0, 1 or 2; the value 0 falls through to the final "thanks for"
                    // wording.
                    var kase = UnityEngine.Random.Range(0, 3);
                    // Every variant starts with a space and ends with a comma because it is placed
                    // between "{commName}," and " cleared to". For example: "N123, Tower, thanks
                    // for B, cleared to ...".
                    if (kase == 1)
                        thanksForAtis = new TextSpeakPhrase(
                            $" thanks for information {atisLetter},",
                            $" thanks for information {atisPhonetic},");
                    else if (kase == 2)
                        thanksForAtis = new TextSpeakPhrase(
                            $" information {atisLetter} correct,",
                            $" information {atisPhonetic} correct,");
                    else
                        thanksForAtis = new TextSpeakPhrase(
                            $" thanks for {atisLetter},",
                            $" thanks for {atisPhonetic},");
                }
            }
            else
            {
                // The pilot did not give the ATIS index. A prompt is added only when the
                // controller has an airport whose ATIS letter is non-empty; otherwise nothing is
                // said.
                if (ControllerAI.Airport != null)
                {
                    if (!string.IsNullOrEmpty(ControllerAI.Airport.atisInformationLetter))
                    {
                        var letter = ControllerAI.Airport.atisInformationLetter;
                        var phonetic = ControllerAI.Airport.atisInformationPhonetic;
                        // FAA controllers ask the pilot to verify or advise the letter, choosing
                        // either wording with even odds; other regions state that the information
                        // is current.
                        if (ControllerAI.Region == Phraseology.FAA)
                        {
                            thanksForAtis = UnityEngine.Random.Range(0, 2) == 0
                                ? new TextSpeakPhrase($" verify you have information {letter},",
                                    $" verify you have information {phonetic},")
                                : new TextSpeakPhrase($" advise you have {letter},",
                                    $" advise you have {phonetic},");
                        }
                        else
                        {
                            thanksForAtis = new TextSpeakPhrase($" information {letter} current,",
                                $" information {phonetic} current,");
                        }
                    }
                }
            }

            // Configure expect runway phrase
            tsNewRunwayAppend = new TextSpeakPhrase(string.Empty);
            // The flag set here is the same one that suppressed the departure regeneration above.
            // The clause, for example " Expect runway 27L.", is inserted after "cleared to ..." in
            // the FAA wording only; ICAO wording always states the runway explicitly.
            if (TargetAircraft.AircraftStateFlags.stateNewRunwayInIfrClearance)
            {
                var rway = ReturnTsRunway();
                tsNewRunwayAppend = new TextSpeakPhrase($" Expect runway {rway.text}.",
                    $" Expect runway {rway.speak}.");
            }

            // Evaluate climb clearance based on ifr type
            switch (TargetAircraft.AircraftStateFlags.ifrType)
            {
                // Each IFR type maps to exactly one builder, and each builder appends the
                // clearance and the pilot readback to the same script.
                case AircraftStateFlags.IfrType.RNavNoTopAltAndNoRestrictions:
                    RNavNoTopAltAndNoRestrictionsScript(ref script);
                    break;
                case AircraftStateFlags.IfrType.VectorsSid:
                    VectorsSidScript(ref script);
                    break;
                case AircraftStateFlags.IfrType.RNavHasTopAltAndHasRestrictions:
                // Both "has top altitude" variants share one builder, so with or without
                // restrictions they are phrased the same way.
                case AircraftStateFlags.IfrType.RNavHasTopAltAndNoRestrictions:
                    RNavHasTopAltAndHasRestrictionsScript(ref script);
                    break;
                case AircraftStateFlags.IfrType.RNavNoTopAltAndHasRestrictions:
                    RNavNoTopAltAndHasRestrictionsScript(ref script);
                    break;
                // NoSid and any unlisted value fall back to the no-SID radar-vectors clearance.
                case AircraftStateFlags.IfrType.NoSid:
                default:
                    NoSidScript(ref script);
                    break;
            }

            // Generate ground or tower communication when controller
            if ((!IsProxy || ControllerAI.IsCenter) || issueClearanceInGround)
            {
                // Generate ATC comm
                atcComm = script.NewAtcCommunication(false);
                // Reached when the controller is not a proxy, is center, or the aircraft is on
                // hold-for-release; proxies otherwise take the "call me back" branch below. This
                // call follows the clearance and readback that the builder has just appended.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, readback correct. {groundFull.text}",
                    $"{callsignSpoken}, reedback correct. {groundFull.speak}");

                // The info box shows the frequency the handoff names, checking ground before tower
                // in the same order as the handoff sentence.
                if (spokeGroundTower)
                {
                    if (hasGroundComm)
                    {
                        atcComm.infoBoxItemData.NewInfoBoxItem("Ground Frequency", groundComm.text);
                        atcComm.infoBoxItemData.additive = true;
                    }
                    else if (hasTowerComm)
                    {
                        atcComm.infoBoxItemData.NewInfoBoxItem("Tower Frequency", towerComm.text);
                        atcComm.infoBoxItemData.additive = true;
                    }
                }

                // A pilot acknowledgement is expected only when a handoff or release was spoken;
                // the center case with no hold-for-release ends at "readback correct".
                if (spokeGroundTower)
                {
                    // Evaluator md parse entry
                    var signoff = ScriptCommon.Signoff(TargetAircraft.AircraftData.Region, commonData, false);
                    // Creating the pilot communication and action replaces the fields the builder
                    // left pointing at the readback.
                    pilotComm = script.NewPilotCommunication(false);
                    action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);


                    // Busy comms select shorter readbacks, for example "Ground 121.9, N123." in
                    // place of the full "when ready for ..." forms.
                    var busy = ControllerAI.AreCommsBusy();
                    if (issueClearanceInGround)
                    {
                        // In hold-for-release, the pilot echoes the release instruction itself,
                        // capitalised, followed by the callsign and signoff.
                        action.transmission.NewPhrase(
                            $"{StringUtilities.CapitalizeFirstInSentence(groundFull.text)}, {callsignText}{signoff}.",
                            $"{StringUtilities.CapitalizeFirstInSentence(groundFull.speak)}, {callsignSpoken}{signoff}.");
                    }
                    else if (hasGroundComm)
                    {
                        if (!busy)
                        {
                            // Three phrasings are added to the same transmission for the non-busy
                            // ground case.
                            action.transmission.NewPhrase(
                                $"Ground {groundComm.text} when ready, {callsignText}{signoff}.",
                                $"Ground {groundComm.speak} when ready, {callsignSpoken}{signoff}.");
                            action.transmission.NewPhrase(
                                $"Ground {groundComm.text} when ready for {pushOrStartLong}, {callsignText}{signoff}.",
                                $"Ground {groundComm.speak} when ready for {pushOrStartLong}, {callsignSpoken}{signoff}");
                            action.transmission.NewPhrase(
                                $"We'll contact ground {groundComm.text} when ready for {pushOrStartLong}, {callsignText}{signoff}, thanks.",
                                $"We'll contact ground {groundComm.speak} when ready for {pushOrStartLong}, {callsignSpoken}{signoff}, thanks");
                        }
                        else
                        {
                            // The busy variants use groundCommShort rather than the full ground
                            // phrase.
                            action.transmission.NewPhrase(
                                $"Ground {groundCommShort.text}, {callsignText}{signoff}.",
                                $"Ground {groundCommShort.speak}, {callsignSpoken}{signoff}.");
                            action.transmission.NewPhrase(
                                $"{groundCommShort.text} when ready, {callsignText}{signoff}.",
                                $"{groundCommShort.speak} when ready, {callsignSpoken}{signoff}.");
                        }
                    }
                    else if (hasTowerComm)
                    {
                        if (!busy)
                        {
                            // Tower phrasings mirror the ground ones and are used only when the
                            // airport has no ground frequency.
                            action.transmission.NewPhrase(
                                $"Tower {towerComm.text} when ready, {callsignText}{signoff}.",
                                $"Tower {towerComm.speak} when ready, {callsignSpoken}{signoff}.");
                            action.transmission.NewPhrase(
                                $"Tower {towerComm.text} when ready for {pushOrStartLong}, {callsignText}{signoff}.",
                                $"Tower {towerComm.speak} when ready for {pushOrStartLong}, {callsignSpoken}{signoff}.");
                            action.transmission.NewPhrase(
                                $"We'll contact tower {towerComm.text} when ready for {pushOrStartLong}, {callsignText}{signoff}, thanks.",
                                $"We'll contact tower {towerComm.speak} when ready for {pushOrStartLong}, {callsignSpoken}{signoff}, thanks.");
                        }
                        else
                        {
                            // Busy tower variants use towerCommShort.
                            action.transmission.NewPhrase(
                                $"Tower {towerCommShort.text}, {callsignText}{signoff}.",
                                $"Tower {towerCommShort.speak}, {callsignSpoken}{signoff}.");
                            action.transmission.NewPhrase(
                                $"{towerCommShort.text} when ready, {callsignText}{signoff}.",
                                $"{towerCommShort.speak} when ready, {callsignSpoken}{signoff}.");
                        }
                    }
                    else
                    {
                        if (!busy)
                        {
                            // With no ground or tower frequency, the pilot acknowledges startup at
                            // their own discretion; the busy variant drops "and push".
                            action.transmission.NewPhrase(
                                $"Startup and push at my discretion, {callsignText}{signoff}.",
                                $"Startup and push at my discretion, {callsignSpoken}{signoff}.");
                        }
                        else
                        {
                            action.transmission.NewPhrase(
                                $"Startup my discretion, {callsignText}{signoff}.",
                                $"Startup my discretion, {callsignSpoken}{signoff}.");
                        }
                    }

                    // The ground frequency is matched with the exact radio rule, and the attached
                    // response is a correction naming the frequency.
                    if (hasGroundComm)
                    {
                        evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                        evaluator.NewKeyword($"{groundComm.text}", KeywordParseRule.RadioExact);
                        evaluator.atcResponse.NewPhrase($"Negative, ground on {groundComm.text}.", $"Negative, ground on {groundComm.speak}.");
                    }
                    else if (hasTowerComm)
                    {
                        // When there is no ground frequency, the tower frequency is the value
                        // checked, with a tower-worded correction.
                        evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                        evaluator.NewKeyword($"{towerComm.text}", KeywordParseRule.RadioExact);
                        evaluator.atcResponse.NewPhrase($"Negative, tower on {towerComm.text}.", $"Negative, tower on {towerComm.speak}.");
                    }
                    else
                    {
                        // With no frequency to check, this evaluator accepts any response.
                        evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
                        evaluator.passOnAnyResponse = true;
                    }
                }
            }
            else
            {
                // Generate ATC comm
                atcComm = script.NewAtcCommunication(false);
                // Proxy controller that is not center and not on hold-for-release: the aircraft is
                // told to call back rather than being handed off, and no frequency is tuned.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, readback correct. Call me back when ready for {pushOrStartLong}.",
                    $"{callsignSpoken}, reedback correct. Call me back when ready for {pushOrStartLong}.");

                // Evaluator md parse entry
                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);
                // Two acknowledgement phrasings are offered, and the evaluator accepts any
                // response.
                action.transmission.NewPhrase($"Roger that, {callsignText}.", $"Roger that, {callsignSpoken}.");
                action.transmission.NewPhrase($"Wilco, {callsignText}.", $"Wilco, {callsignSpoken}.");
                action.parseEntry.NewEvaluator(true).passOnAnyResponse = true;
            }

            // The script now holds, in order: the optional callsign check, the clearance, the
            // readback with its evaluators, the closing call, and the acknowledgement if any.
            return script;
        }

        /// <summary>
        /// Create a clearance for no sid departure
        /// </summary>
        /// <param name="script">Script to add</param>
        /// <returns>Return this</returns>
        private Script NoSidScript(ref Script script)
        {
            // Firstly we create a text for the first fix
            var firstFix = TargetAircraft.FlightPlan.firstFixInFp;
            // A missing first fix is marked by Waypoint.invalidWaypoint; in that case both names
            // stay empty and "Radar vectors" is spoken without a fix.
            var fixFound = !firstFix.Equals(Waypoint.invalidWaypoint);
            var firstFixNameText = fixFound ? TargetAircraft.FlightPlan.firstFixInFp.nameId.ToUpper() : "";
            // The spoken fix name goes through WordConverter.ConvertWaypoint and is upper-cased
            // like the text form.
            var firstFixNameSpeak = fixFound ? WordConverter.ConvertWaypoint(TargetAircraft.FlightPlan.firstFixInFp, ControllerAI.CommonData).ToUpper() : "";

            // Grab routing information to talk about
            var initialClimb = TargetAircraft.FlightPlan.planInitialClimbAltFeet;
            // int.Parse throws FormatException unless these flight-plan strings hold plain
            // integers, so both must be numeric before this runs.
            var transitionAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            var cruiseAlt = int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);

            // Assign Altitude
            TargetAircraft.AircraftStateFlags.SetAssignedAltitude(initialClimb, useMetricAltitude, TargetAircraft.ReturnRouteBearing());

            // Generate radio-friendly altitude phrases
            var initialClimbAltitudeFt = TargetAircraft.AircraftStateFlags.assignedAltitude;

            // The altitude is read back from the aircraft state after SetAssignedAltitude, not
            // taken from initialClimb, so the spoken phrase matches whatever value the setter
            // stored.
            var tsInitialClimbAlt = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out var altSpokenIsFlightLevel, false, useMetricAltitude);

            // The explicit form (true argument) is used only as an evaluator keyword; what is
            // spoken and shown always comes from tsInitialClimbAlt.
            var casInitialClimbAltExplicit = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out _, true, useMetricAltitude);

            // The cruise altitude phrase feeds only the FAA "Expect ..." clause.
            var cruiseAlt2 = StringUtilities.ReturnAltitudeDynamic(cruiseAlt, transitionAlt, departureAirport.region,
                out _, false, useMetricAltitude);

            // Create random clearance text depending on the phraseology
            var tilFiled = ControllerAI.Region == Phraseology.FAA ? "then as filed" : "then flight planned route";
            // Only the FAA and ICAO regions add a clearance communication in these builders.
            if (ControllerAI.Region == Phraseology.FAA)
            {
                // Build expect altitude either null or expectation
                var expectAlt = TargetAircraft.AircraftStateFlags.assignedAltitude == cruiseAlt
                    ? new TextSpeakPhrase(string.Empty)
                    : new TextSpeakPhrase($"Expect {cruiseAlt2.text} 10 minutes after departure. ",
                        $"Expect {cruiseAlt2.speak}, ten minutes after departure. ");


                // expectAlt is empty when the assigned altitude already equals the cruise
                // altitude. Otherwise, for example with an assigned 5000 and a cruise of 35000, it
                // adds "Expect <cruise> 10 minutes after departure." before the departure
                // sentence.
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {commName},{thanksForAtis.text} cleared to {destNameFaa}.{tsNewRunwayAppend.text} Radar vectors{(string.IsNullOrEmpty(firstFixNameText) ? "" : $" {firstFixNameText}")}, {tilFiled}. Maintain {tsInitialClimbAlt.text}. {expectAlt.text}{departureFullController.text} Squawk {squawk}.",
                    $"{callsignSpoken}, {commName},{thanksForAtis.speak} cleared to {destNameFaa}.{tsNewRunwayAppend.speak} Radar vectors{(string.IsNullOrEmpty(firstFixNameSpeak) ? "" : $" {firstFixNameSpeak}")}, {tilFiled}. Maintain {tsInitialClimbAlt.speak}. {expectAlt.speak}{departureFullController.speak} Squawk {squawk}.");

                // The info box lists the runway, the fix (only when found), the altitude, the
                // departure frequency (only when one exists) and the squawk.
                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                if (fixFound)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Radar Vectors", firstFixNameText);
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", tsInitialClimbAlt.text);
                if (hasDepartureComm)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication();
                // The readback may fail up to 4 times, the same override used by every clearance
                // builder.
                pilotComm.maxFailureCountOverride = 4;
                // readbackIfr marks this action as the IFR clearance readback, as opposed to the
                // acknowledgeInstruction used for the closing handoff.
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr, true);
                action.transmission.NewPhrase(
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.text} Radar vectors{(string.IsNullOrEmpty(firstFixNameText) ? "" : $" {firstFixNameText}")}, {tilFiled}. Maintain {tsInitialClimbAlt.text}. {expectAlt.text}{departureFullPilot.text} Squawk {squawk}, {callsignText}.",
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.speak} Radar vectors{(string.IsNullOrEmpty(firstFixNameSpeak) ? "" : $" {firstFixNameSpeak}")}, {tilFiled}. Maintain {tsInitialClimbAlt.speak}. {expectAlt.speak}{departureFullPilot.speak} Squawk {squawk}, {callsignSpoken}.");

                // Each evaluator checks one element of the readback. Here it is the routing,
                // matched on "radar vector(s)", "then" and "filed", with a response that repeats
                // the routing.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword("radar vectors");
                evaluator.NewKeyword("radar vector");
                evaluator.NewKeyword("then");
                evaluator.NewKeyword("filed");
                evaluator.atcResponse.NewPhrase($"radar vectors {firstFixNameSpeak}, then as filed");

                evaluator = action.parseEntry.NewEvaluator();
                // The altitude is accepted either as "maintain X" or as the bare number matched
                // numerically.
                evaluator.NewKeyword($"maintain {casInitialClimbAltExplicit.text}");
                evaluator.NewKeyword($"{casInitialClimbAltExplicit.text}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"maintain {tsInitialClimbAlt.text}", $"maintain {tsInitialClimbAlt.speak}");

                if (hasDepartureComm)
                {
                    // The departure frequency is checked only when the airport has one, using the
                    // exact radio match.
                    evaluator = action.parseEntry.NewEvaluator();
                    evaluator.NewKeyword($"departure frequency {departureComm.text}");
                    evaluator.NewKeyword($"{departureComm.text}", KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase($"departure frequency {departureComm.text}",
                        $"departure frequency {departureComm.speak}");
                }

                evaluator = action.parseEntry.NewEvaluator();
                // The squawk is accepted with or without the word "squawk".
                evaluator.NewKeyword($"squawk {squawk}");
                evaluator.NewKeyword($"{squawk}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"squawk {squawk}");
            } else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // ICAO wording has no SID, so empty SID phrases are passed and no via clause, SID
                // or transition info appears. The radar-vectors climb phrase carries the fix
                // instead.
                var firstLeg = BuildRadarVectorClimbPhrase(firstFixNameText, firstFixNameSpeak, TargetAircraft.AircraftStateFlags.assignedAltitude, transitionAlt, out var altInfoText);
                ReturnStandardICAOClearance(ref script, new TextSpeakPhrase(string.Empty), new TextSpeakPhrase(string.Empty), string.Empty, false, firstLeg, altInfoText);

                // atcComm here is the ATC communication that ReturnStandardICAOClearance has just
                // created, because that method assigns the field; this adds the fix to its info
                // box.
                if (fixFound)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Radar Vectors", firstFixNameText);
            }

            return script;
        }

        /// <summary>
        /// Create a clearance for a radar vectors sid departure
        /// </summary>
        /// <param name="script">Script to add</param>
        /// <returns>Return this</returns>
        private Script VectorsSidScript(ref Script script)
        {
            // Firstly we create a text for the first fix
            var sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            // TransitionName is a text/speak pair; hasTransition checks only its text half.
            var sidNameTransition = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            var hasTransition = !string.IsNullOrEmpty(sidNameTransition.text);
            // sidTrans alone controls whether the transition is spoken, while the info box entries
            // need both sidTrans and a non-empty name.
            var sidTrans = TargetAircraft.FlightPlan.assignedSid.ShouldSpeakTransition;
            // The leading space lets the transition follow "radar vectors" directly; for example,
            // "radar vectors XYZ".
            var sidNameText = sidTrans ? $" {sidNameTransition.text}" : "";
            var sidNameSpeak = sidTrans ? $" {sidNameTransition.speak}" : "";

            // Grab routing information to talk about
            var initialClimb = TargetAircraft.FlightPlan.planInitialClimbAltFeet;
            // int.Parse requires the transition altitude string to be numeric.
            var transitionAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);

            // Assign Altitude
            TargetAircraft.AircraftStateFlags.SetAssignedAltitude(initialClimb, useMetricAltitude, TargetAircraft.ReturnRouteBearing());

            // Generate radio-friendly altitude phrases
            var initialClimbAltitudeFt = TargetAircraft.AircraftStateFlags.assignedAltitude;

            // As in the no-SID builder, the spoken altitude comes from the stored assigned
            // altitude.
            var tsInitialClimbAlt = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out var altSpokenIsFlightLevel, false, useMetricAltitude);

            var casInitialClimbAltExplicit = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out _, true, useMetricAltitude);

            // Create random clearance text depending on the phraseology
            if (ControllerAI.Region == Phraseology.FAA)
            {

                atcComm = script.NewAtcCommunication(false);
                // This yields, for example, "... cleared to City airport. ABC1 departure radar
                // vectors XYZ, then as filed. Maintain 5000. Departure frequency 124.350. Squawk
                // 1234."
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {commName},{thanksForAtis.text} cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidName.text} departure radar vectors{sidNameText}, then as filed. Maintain {tsInitialClimbAlt.text}. {departureFullController.text} Squawk {squawk}.",
                    $"{callsignSpoken}, {commName},{thanksForAtis.speak} cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidName.speak} departure radar vectors{sidNameSpeak}, then as filed. Maintain {tsInitialClimbAlt.speak}. {departureFullController.speak} Squawk {squawk}.");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", sidName.text);
                if (hasTransition && sidTrans)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", sidNameTransition.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", tsInitialClimbAlt.text);
                if (hasDepartureComm)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication();
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr, true);
                action.transmission.NewPhrase(
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidName.text} departure radar vectors{sidNameText}, then as filed. Maintain {tsInitialClimbAlt.text}. {departureFullPilot.text} Squawk {squawk}, {callsignText}.",
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidName.speak} departure radar vectors{sidNameSpeak}, then as filed. Maintain {tsInitialClimbAlt.speak}. {departureFullPilot.speak} Squawk {squawk}, {callsignSpoken}.");

                // Routing is checked on the same radar-vectors keywords as the no-SID case, but
                // the response repeats the SID wording.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword("radar vectors");
                evaluator.NewKeyword("radar vector");
                evaluator.NewKeyword("then");
                evaluator.NewKeyword("filed");
                evaluator.atcResponse.NewPhrase($"{sidName.text} departure radar vectors{sidNameText}, then as filed.", $"{sidName.speak} departure radar vectors{sidNameSpeak}, then as filed.");

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"maintain {casInitialClimbAltExplicit.text}");
                evaluator.NewKeyword($"{casInitialClimbAltExplicit.text}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"maintain {tsInitialClimbAlt.text}", $"maintain {tsInitialClimbAlt.speak}");

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator();
                    evaluator.NewKeyword($"departure frequency {departureComm.text}");
                    evaluator.NewKeyword($"{departureComm.text}", KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase($"departure frequency {departureComm.text}",
                        $"departure frequency {departureComm.speak}");
                }

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"squawk {squawk}");
                evaluator.NewKeyword($"{squawk}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"squawk {squawk}");
            } else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // The ICAO via phrase is built as "ABC1 departure", with ", XYZ transition" added
                // only when a transition exists and should be spoken.
                var secondary = new StringBuilder($"{sidName.text} departure");
                var secondarySpeak = new StringBuilder($"{sidName.speak} departure");

                if (hasTransition && sidTrans)
                {
                    secondary.Append($", {sidNameTransition.text} transition");
                    secondarySpeak.Append($", {sidNameTransition.speak} transition");
                }

                var ts2 = new TextSpeakPhrase(secondary.ToString(), secondarySpeak.ToString());

                // The climb phrase uses the plan's initial climb value directly, with viaSid
                // false, giving "climb to X".
                var firstLeg = BuildClimbPhrase(initialClimb, transitionAlt, false, out var altInfoText);
                // The SID name and transition are passed so the info box can list them.
                ReturnStandardICAOClearance(ref script, ts2, sidName, sidNameTransition.text, hasTransition && sidTrans, firstLeg, altInfoText);

            }

            return script;
        }

        /// <summary>
        /// Create a clearance for rnav departure with restrictions and has top alt restriction
        /// </summary>
        /// <param name="script">Script to add</param>
        /// <returns>Return this</returns>
        private Script RNavHasTopAltAndHasRestrictionsScript(ref Script script)
        {
            // Firstly we create a text for the first fix
            var sidAndX = ReturnSidAndX();

            // Grab routing information to talk about
            var tsSidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            // The SID and transition names are fetched here only for the info box; the spoken
            // routing comes from ReturnSidAndX.
            var tsSidNameTransition = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            var sidTrans = TargetAircraft.FlightPlan.assignedSid.ShouldSpeakTransition;

            // The FAA wording says "Climb via SID" and gives no altitude, so this branch adds no
            // altitude info box entry and no altitude evaluator.
            if (ControllerAI.Region == Phraseology.FAA)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {commName},{thanksForAtis.text} cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidAndX.text}, then as filed. Climb via SID. {departureFullController.text} Squawk {squawk}.",
                    $"{callsignSpoken}, {commName},{thanksForAtis.speak} cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidAndX.speak}, then as filed. Climb via SID. {departureFullController.speak} Squawk {squawk}.");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", tsSidName.text);
                if (sidTrans)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", tsSidNameTransition.text);
                if (hasDepartureComm)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication();
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr, true);
                action.transmission.NewPhrase(
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidAndX.text}, then as filed. Climb via SID. {departureFullPilot.text} Squawk {squawk}, {callsignText}.",
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidAndX.speak}, then as filed. Climb via SID. {departureFullPilot.speak} Squawk {squawk}, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator();
                // The routing evaluator accepts "then as filed", or the separate words "then" and
                // "filed", and its response repeats the SID phrase.
                evaluator.NewKeyword($"then as filed");
                evaluator.NewKeyword($"then");
                evaluator.NewKeyword($"filed");
                evaluator.atcResponse.NewPhrase($"{sidAndX.text}, then as filed", $"{sidAndX.speak}, then as filed");

                evaluator = action.parseEntry.NewEvaluator();
                // The altitude part is checked only through the words "climb via sid" or "climb".
                evaluator.NewKeyword($"climb via sid");
                evaluator.NewKeyword($"climb");
                evaluator.atcResponse.NewPhrase($"climb via sid");

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator();
                    evaluator.NewKeyword($"departure frequency {departureComm.text}");
                    evaluator.NewKeyword($"{departureComm.text}", KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase($"departure frequency {departureComm.text}",
                        $"departure frequency {departureComm.speak}");
                }

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"squawk {squawk}");
                evaluator.NewKeyword($"{squawk}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"squawk {squawk}");

                // The assigned altitude is set after all phrases are built, from the plan's
                // departure altitude, since no altitude is spoken in this branch.
                TargetAircraft.AircraftStateFlags.SetAssignedAltitude(TargetAircraft.FlightPlan.planDepartureAltFeet, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            } else if (ControllerAI.Region == Phraseology.ICAO)
            {
                var transitionAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
                var cruiseAlt = int.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);
                // Mathf.Min caps the SID top altitude at the cruise altitude; for example, a top
                // of 7000 with a cruise of 5000 clears to 5000.
                var topAlt = Mathf.Min(TargetAircraft.FlightPlan.assignedSid.TopAltitude, cruiseAlt);

                // viaSid true gives "climb via SID to X", and the formatted altitude goes to the
                // info box.
                var firstLeg = BuildClimbPhrase(topAlt, transitionAlt, true, out var altInfoText);
                ReturnStandardICAOClearance(ref script, sidAndX, tsSidName, tsSidNameTransition.text, sidTrans, firstLeg, altInfoText);

                // In ICAO wording the aircraft is assigned the same capped altitude that was
                // spoken.
                TargetAircraft.AircraftStateFlags.SetAssignedAltitude(topAlt, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            }

            return script;
        }

        /// <summary>
        /// Create a clearance for rnav departure with restrictions and no top alt
        /// </summary>
        /// <param name="script">Script to add</param>
        /// <returns>Return this</returns>
        private Script RNavNoTopAltAndHasRestrictionsScript(ref Script script)
        {
            // Firstly we create a text for the first fix
            var sidAndX = ReturnSidAndX();

            // Grab routing information to talk about
            var tsSidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            var tsSidNameTransition = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            var sidTrans = TargetAircraft.FlightPlan.assignedSid.ShouldSpeakTransition;
            // Unlike the FAA top-altitude case, the altitude here comes from the plan's initial
            // climb and is assigned before the phrases are built.
            var initialClimb = TargetAircraft.FlightPlan.planInitialClimbAltFeet;
            var transitionAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            
            // Assign Altitude
            TargetAircraft.AircraftStateFlags.SetAssignedAltitude(initialClimb, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
            
            // Generate radio-friendly altitude phrases
            var initialClimbAltitudeFt = TargetAircraft.AircraftStateFlags.assignedAltitude;
            
            // This spoken altitude fills the "except maintain" clause.
            var tsInitialClimbAlt = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out var altSpokenIsFlightLevel, false, useMetricAltitude);
            
            // The explicit altitude form is used only as an evaluator keyword.
            var casInitialClimbAltExplicit = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out _, true, useMetricAltitude);
            
            if (ControllerAI.Region == Phraseology.FAA)
            {
                atcComm = script.NewAtcCommunication(false);
                // "Climb via SID except maintain X" keeps the SID's restrictions while capping the
                // climb at the initial altitude.
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {commName},{thanksForAtis.text} cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidAndX.text}, then as filed. Climb via SID except maintain {tsInitialClimbAlt.text}. {departureFullController.text} Squawk {squawk}.",
                    $"{callsignSpoken}, {commName},{thanksForAtis.speak} cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidAndX.speak}, then as filed. Climb via SID except maintain {tsInitialClimbAlt.speak}. {departureFullController.speak} Squawk {squawk}.");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", tsSidName.text);
                if (sidTrans)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", tsSidNameTransition.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", tsInitialClimbAlt.text);
                if (hasDepartureComm)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication();
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr, true);
                action.transmission.NewPhrase(
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidAndX.text}, then as filed. Climb via SID except maintain {tsInitialClimbAlt.text}. {departureFullPilot.text} Squawk {squawk}, {callsignText}.",
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidAndX.speak}, then as filed. Climb via SID except maintain {tsInitialClimbAlt.speak}. {departureFullPilot.speak} Squawk {squawk}, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"then as filed");
                evaluator.NewKeyword($"then");
                evaluator.NewKeyword($"filed");
                evaluator.atcResponse.NewPhrase($"{sidAndX.text}, then as filed", $"{sidAndX.speak}, then as filed");

                evaluator = action.parseEntry.NewEvaluator();
                // The altitude is matched as "maintain X" or the bare number, and the response
                // repeats the whole "climb via SID except maintain" clause.
                evaluator.NewKeyword($"maintain {casInitialClimbAltExplicit.text}");
                evaluator.NewKeyword($"{casInitialClimbAltExplicit.text}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"climb via SID except maintain {tsInitialClimbAlt.text}",
                    $"climb via SID except maintain {tsInitialClimbAlt.speak}");

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator();
                    evaluator.NewKeyword($"departure frequency {departureComm.text}");
                    evaluator.NewKeyword($"{departureComm.text}", KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase($"departure frequency {departureComm.text}",
                        $"departure frequency {departureComm.speak}");
                }

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"squawk {squawk}");
                evaluator.NewKeyword($"{squawk}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"squawk {squawk}");
            } else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // ICAO wording for this type also says "climb via SID to X", using the initial
                // climb altitude.
                var firstLeg = BuildClimbPhrase(initialClimb, transitionAlt, true, out var altInfoText);
                ReturnStandardICAOClearance(ref script, sidAndX, tsSidName, tsSidNameTransition.text, sidTrans, firstLeg, altInfoText);
            }

            return script;
        }

        /// <summary>
        /// Create a clearance for rnav departure with no restrictions and no top alt
        /// </summary>
        /// <param name="script">Script to add</param>
        /// <returns>Return this</returns>
        private Script RNavNoTopAltAndNoRestrictionsScript(ref Script script)
        {
            // Firstly we create a text for the first fix
            var sidAndX = ReturnSidAndX();

            // Grab routing information to talk about
            var tsSidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;
            var tsSidNameTransition = TargetAircraft.FlightPlan.assignedSid.TransitionName;
            var sidTrans = TargetAircraft.FlightPlan.assignedSid.ShouldSpeakTransition;
            // With no restrictions and no top altitude, the clearance gives a plain "Maintain X"
            // after the SID.
            var initialClimb = TargetAircraft.FlightPlan.planInitialClimbAltFeet;
            var transitionAlt = int.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            
            // Assign Altitude
            TargetAircraft.AircraftStateFlags.SetAssignedAltitude(initialClimb, useMetricAltitude,
                TargetAircraft.ReturnRouteBearing());
            
            // Generate radio-friendly altitude phrases
            var initialClimbAltitudeFt = TargetAircraft.AircraftStateFlags.assignedAltitude;
            
            // The spoken altitude is again taken from the stored assigned altitude.
            var tsInitialClimbAlt = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out var altSpokenIsFlightLevel, false, useMetricAltitude);
            
            var casInitialClimbAltExplicit = StringUtilities.ReturnAltitudeDynamic(initialClimbAltitudeFt, transitionAlt,
                departureAirport.region,
                out _, true, useMetricAltitude);

            if (ControllerAI.Region == Phraseology.FAA)
            {
                atcComm = script.NewAtcCommunication(false);
                // The wording is the same as the restricted variant, except that the altitude
                // clause is a plain "Maintain" with no "Climb via SID".
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {commName},{thanksForAtis.text} cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidAndX.text}, then as filed. Maintain {tsInitialClimbAlt.text}. {departureFullController.text} Squawk {squawk}.",
                    $"{callsignSpoken}, {commName},{thanksForAtis.speak} cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidAndX.speak}, then as filed. Maintain {tsInitialClimbAlt.speak}. {departureFullController.speak} Squawk {squawk}.");

                atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", ReturnTsRunway().text);
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", tsSidName.text);
                if (sidTrans)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Transition", tsSidNameTransition.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", tsInitialClimbAlt.text);
                if (hasDepartureComm)
                    atcComm.infoBoxItemData.NewInfoBoxItem("Departure Frequency", departureComm.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

                pilotComm = script.NewPilotCommunication();
                pilotComm.maxFailureCountOverride = 4;
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr, true);
                action.transmission.NewPhrase(
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.text} {sidAndX.text}, then as filed. Maintain {tsInitialClimbAlt.text}. {departureFullPilot.text} Squawk {squawk}, {callsignText}.",
                    $"Cleared to {destNameFaa}.{tsNewRunwayAppend.speak} {sidAndX.speak}, then as filed. Maintain {tsInitialClimbAlt.speak}. {departureFullPilot.speak} Squawk {squawk}, {callsignSpoken}.");

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"then as filed");
                evaluator.NewKeyword($"then");
                evaluator.NewKeyword($"filed");
                evaluator.atcResponse.NewPhrase($"{sidAndX.text}, then as filed", $"{sidAndX.speak}, then as filed");

                // The altitude check matches the other "Maintain" builders: "maintain X" or the
                // bare number.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"maintain {casInitialClimbAltExplicit.text}");
                evaluator.NewKeyword($"{casInitialClimbAltExplicit.text}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"maintain {tsInitialClimbAlt.text}", $"maintain {tsInitialClimbAlt.speak}");

                if (hasDepartureComm)
                {
                    evaluator = action.parseEntry.NewEvaluator();
                    evaluator.NewKeyword($"departure frequency {departureComm.text}");
                    evaluator.NewKeyword($"{departureComm.text}", KeywordParseRule.RadioExact);
                    evaluator.atcResponse.NewPhrase($"departure frequency {departureComm.text}",
                        $"departure frequency {departureComm.speak}");
                }

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"squawk {squawk}");
                evaluator.NewKeyword($"{squawk}", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"squawk {squawk}");
            } else if (ControllerAI.Region == Phraseology.ICAO)
            {
                // viaSid is false here, so ICAO wording says "climb to X" even though a SID is
                // named in the via clause.
                var firstLeg = BuildClimbPhrase(initialClimb, transitionAlt, false, out var altInfoText);
                ReturnStandardICAOClearance(ref script, sidAndX, tsSidName, tsSidNameTransition.text, sidTrans, firstLeg, altInfoText);
            }

            return script;
        }

        /// <summary>
        /// Called at end of ground script allow for tower/ground
        /// to be inferred.
        /// </summary>
        public override void OnScriptComplete()
        {
            // No handoff was spoken, as in the center case without hold-for-release, so nothing is
            // tuned.
            if (!spokeGroundTower)
            {
                return;
            }

            // Proxy controllers never trigger the auto-tune.
            if (IsProxy)
            {
                return;
            }

            // Ground is preferred over tower, the same order used for the handoff sentence; with
            // neither frequency nothing is tuned.
            if (hasGroundComm)
            {
                ControllerAI.TryAutoTuneRadio(TargetAircraft, groundComm.text);
            }
            else if (hasTowerComm)
            {
                ControllerAI.TryAutoTuneRadio(TargetAircraft, towerComm.text);
            }
        }

        /// <summary>
        /// Returns a standard ICAO clearance
        /// </summary>
        /// <param name="script">Script to add</param>
        /// <param name="tsSidAndX">Sid and x text speak</param>
        /// <param name="tsSidName">Sid name</param>
        /// <param name="sidXName">Sid transition</param>
        /// <param name="hasX">hax x transition</param>
        /// <param name="climbInstruction">The main altitude instruction phrase (climb to X alt or climb via SID to X)</param>
        /// <param name="altInfoBoxText">The text to populate in the altitude info box entry. Providing an empty or null will result in no info box entry being added.</param>
        private void ReturnStandardICAOClearance(ref Script script, TextSpeakPhrase tsSidAndX,
            TextSpeakPhrase tsSidName, string sidXName, bool hasX, TextSpeakPhrase climbInstruction, string altInfoBoxText)
        {
            // The runway is always spoken in ICAO wording, unlike FAA wording, which mentions it
            // only through "Expect runway".
            var tsRunway = ReturnTsRunway();
            // Range(0, 10) yields 0 to 9, so values below 3 add "the " about 30 percent of the
            // time.
            var useThe = UnityEngine.Random.Range(0, 10) < 3 ? "the " : "";
            // An empty SID phrase, as in the no-SID case, drops the whole " via ..." clause.
            var log = !string.IsNullOrEmpty(tsSidAndX.text) ? $" via {useThe}{tsSidAndX.text}" : "";
            var logSpeak = !string.IsNullOrEmpty(tsSidAndX.speak) ? $" via {useThe}{tsSidAndX.speak}" : "";

            atcComm = script.NewAtcCommunication(false);
            // This gives, for example, "N123, Tower, cleared to City via the ABC1 departure,
            // runway 27L, climb to 5000 feet, squawk 1234."
            atcComm.transmission.NewPhrase(
                $"{callsignText}, {commName},{thanksForAtis.text} cleared to {destName}{log}, runway {tsRunway.text}, {climbInstruction.text}, squawk {squawk}.",
                $"{callsignSpoken}, {commName},{thanksForAtis.speak} cleared to {destName}{logSpeak}, runway {tsRunway.speak}, {climbInstruction.speak}, squawk {squawk}.");

            atcComm.infoBoxItemData.NewInfoBoxItem("Taxi to Runway", tsRunway.text);
            // The SID and transition info box entries are skipped when the names are empty or hasX
            // is false.
            if (!string.IsNullOrEmpty(tsSidName.text))
                atcComm.infoBoxItemData.NewInfoBoxItem("SID", tsSidName.text);
            if (hasX)
                atcComm.infoBoxItemData.NewInfoBoxItem("Transition", sidXName);
            // An empty or null altitude text adds no altitude entry to the info box.
            if (!string.IsNullOrEmpty(altInfoBoxText))
                atcComm.infoBoxItemData.NewInfoBoxItem("Altitude Clearance", altInfoBoxText);
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

            pilotComm = script.NewPilotCommunication();
            // The readback failure allowance of 4 matches the FAA builders.
            pilotComm.maxFailureCountOverride = 4;
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.readbackIfr, true);
            action.transmission.NewPhrase(
                $"Cleared to {destName}{log}, runway {tsRunway.text}, {climbInstruction.text}, squawk {squawk}, {callsignText}.",
                $"Cleared to {destName}{logSpeak}, runway {tsRunway.speak}, {climbInstruction.speak}, squawk {squawk}, {callsignSpoken}.");

            // Only the climb and squawk are checked in ICAO readbacks. The climb keywords are
            // "climb via sid" or "climb", and the response repeats whichever climb instruction was
            // built.
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword($"climb via sid");
            evaluator.NewKeyword($"climb");
            evaluator.atcResponse.NewPhrase($"{climbInstruction.text}", $"{climbInstruction.speak}");

            evaluator = action.parseEntry.NewEvaluator();
            evaluator.NewKeyword($"squawk {squawk}");
            evaluator.NewKeyword($"{squawk}", KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase($"squawk {squawk}");
        }

        /// <summary>
        /// Builds the first leg phrase. This is either [climb via SID to X altitude] or [climb to X altitude]
        /// </summary>
        /// <param name="altFeet">Initial climb altitude in feet</param>
        /// <param name="transitionAlt">Transition altitude in feet</param>
        /// <param name="viaSid">Whether the climb is via a SID (true) or not (false)</param>
        /// <param name="altInfoText">Out param used for populating the info box alt text</param>
        /// <returns>A TextSpeakPhrase containing the built first leg phrase</returns>
        private TextSpeakPhrase BuildClimbPhrase(int altFeet, int transitionAlt, bool viaSid, out string altInfoText) {
            // The formatted altitude text goes to the caller through altInfoText, so the info box
            // and the spoken phrase always agree.
            var assignedAlt = FormatClearanceAltitude(altFeet, transitionAlt);
            altInfoText = assignedAlt.text;

            // For example, 5000 with viaSid true gives "climb via SID to 5000 feet"; with viaSid
            // false it gives "climb to 5000 feet".
            var primaryPhrase = viaSid ? "climb via SID to" : "climb to";
            return new TextSpeakPhrase($"{primaryPhrase} {assignedAlt.text}", $"{primaryPhrase} {assignedAlt.speak}");
        }
        
        /// <summary>
        /// Builds the first leg phrase for radar vectors off of a cardinal direction. E.g. "after departure radar vectors north, climb to 3000"
        /// </summary>
        /// <param name="firstFixText">The first fix text to use. Provide empty or null if the first fix is unknown/should not be spoken</param>
        /// <param name="firstFixSpoken">The first fix spoken to use. Provide empty or null if the first fix is unknown/should not be spoken</param>
        /// <param name="altFeet">Initial climb altitude in feet</param>
        /// <param name="transitionAlt">Transition altitude in feet</param>
        /// <param name="altInfoText">Out param used for populating the info box alt text</param>
        /// <returns>A TextSpeakPhrase containing the built first leg phrase</returns>
        private TextSpeakPhrase BuildRadarVectorClimbPhrase(string firstFixText, string firstFixSpoken, int altFeet, int transitionAlt, out string altInfoText)
        {
            // Formatting is shared with BuildClimbPhrase, so both ICAO climb phrases present
            // altitudes the same way.
            var assignedAlt = FormatClearanceAltitude(altFeet, transitionAlt);
            altInfoText = assignedAlt.text;

            // Missing fix names collapse to empty strings, so the result is, for example, "after
            // departure radar vectors, climb to 3000" rather than leaving a stray space.
            var textFirstFix = string.IsNullOrEmpty(firstFixText) ? "" : $" {firstFixText}";
            var speakFirstFix = string.IsNullOrEmpty(firstFixSpoken) ? "" : $" {firstFixSpoken}";
            return new TextSpeakPhrase($"after departure radar vectors{textFirstFix}, climb to {assignedAlt.text}", $"after departure radar vectors{speakFirstFix}, climb to {assignedAlt.speak}");
        }
        
        /// <summary>
        /// Formats the clearance altitude text. If <see cref="useMetricAltitude"/> is enabled or the altitude lookup does not flag a flight level, the altitude is returned as is.
        /// Otherwise a formatted string will be returned with "feet" after
        /// </summary>
        /// <param name="altFeet">Altitude in ft to assign and lookup</param>
        /// <param name="transitionAlt">Transition altitude in ft</param>
        /// <returns></returns>
        private TextSpeakPhrase FormatClearanceAltitude(int altFeet, int transitionAlt)
        {
            // The region comes from the departure airport, not the controller, as in every other
            // altitude lookup in this class.
            var assignedAlt = StringUtilities.ReturnAltitudeDynamic(altFeet, transitionAlt,
                departureAirport.region, out var isFlightLevel, false, useMetricAltitude);

            // The phrase is returned unchanged when metric altitude is on or the lookup's out flag
            // is false.
            if (useMetricAltitude || !isFlightLevel) return assignedAlt;

            // Commas are stripped and " feet" appended; for example, "5,000" becomes "5000 feet".
            var text = assignedAlt.text.Replace(",", string.Empty) + " feet";
            // The speak form gets " feet" only if it does not already end in "feet" after trimming
            // trailing whitespace, so the word is never doubled.
            var speak = assignedAlt.speak.TrimEnd().EndsWith("feet") ? assignedAlt.speak : assignedAlt.speak + " feet";
            return new TextSpeakPhrase(text, speak);
        }

        /// <summary>
        /// Returns the text and spoken form of the departure runway.
        /// </summary>
        /// <returns></returns>
        private TextSpeakPhrase ReturnTsRunway()
        {
            // The runway comes from the flight plan's departure runway, while the ground and tower
            // frequency lookups use the aircraft's assigned runway.
            return ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.FlightPlan.planDepartRunway,
                ControllerAI.Region);
        }

        /// <summary>
        /// Returns the sid and x common text
        /// </summary>
        /// <returns></returns>
        private TextSpeakPhrase ReturnSidAndX()
        {
            // With no SID, both builders stay empty and an empty phrase is returned. The ICAO
            // clearance then omits its via clause, and the FAA wording has no SID text before ",
            // then as filed".
            var sidExists = TargetAircraft.FlightPlan.planHasSid;
            // A transition is only considered when a SID exists and its ShouldSpeakTransition is
            // set.
            var sidHasTransition = sidExists && TargetAircraft.FlightPlan.assignedSid.ShouldSpeakTransition;
            var sidAndXText = new StringBuilder();
            var sidAndXSpeak = new StringBuilder();
            
            if (sidExists && sidHasTransition) {
                var procName = TargetAircraft.FlightPlan.assignedSid.ProcedureName.text;
                var procNameSpeak = TargetAircraft.FlightPlan.assignedSid.ProcedureName.speak;

                var tsSidName = TargetAircraft.FlightPlan.assignedSid.TransitionName;
                // Range(0, 2) gives even odds between "ABC1 departure, with the XYZ transition"
                // and "ABC1 departure, XYZ transition".
                var withAndThe = UnityEngine.Random.Range(0, 2) == 0 ? "with the " : string.Empty;
                sidAndXText.Append(procName);
                sidAndXText.Append($" departure, {withAndThe}{tsSidName.text} transition");
                sidAndXSpeak.Append(procNameSpeak);
                sidAndXSpeak.Append($" departure, {withAndThe}{tsSidName.speak} transition");
            } else if (sidExists && !sidHasTransition) {
                var procName = TargetAircraft.FlightPlan.assignedSid.ProcedureName.text;
                var procNameSpeak = TargetAircraft.FlightPlan.assignedSid.ProcedureName.speak;
                // Without a transition the result is just the procedure name followed by "
                // departure", for example "ABC1 departure".
                sidAndXText.Append($"{procName} departure");
                sidAndXSpeak.Append($"{procNameSpeak} departure");
            }

            // The text and speak halves are built in parallel from the same choices, including the
            // shared random "with the ", so both forms always say the same thing.
            return new TextSpeakPhrase(sidAndXText.ToString(), sidAndXSpeak.ToString());
        }
    }
}
