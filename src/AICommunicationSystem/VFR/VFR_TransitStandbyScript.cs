namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR zone transit standby — aircraft stays on the controller's frequency while ATC
    /// processes a request.
    ///
    /// Mode.UkRemainOutside — UK: "remain outside controlled airspace, I'll call you back."
    ///
    /// Mode.UsCallsignStandby — US: ATC answers with the callsign:
    ///   ATC: "[callsign], standby."  Pilot: "Standing by, [callsign]."
    ///   Emits an "Entry authorized" info box.
    ///
    /// Mode.UsNoCallsignStandby — US: ATC answers without the callsign.
    ///   ATC: "Aircraft calling, standby."
    ///   No pilot readback.
    ///   Emits a "NOT acknowledged" info box so the player understands the mechanic.
    ///
    /// Mode.UsBravoStandby — US: ATC tells the VFR pilot to stand by and remain outside the Bravo:
    ///   ATC: "[callsign], standby, remain outside the Bravo airspace."
    ///   Pilot: "Remaining outside the Bravo, [callsign]."
    ///   Emits a "Remain outside the Bravo" info box so the player understands why.
    /// </summary>
    public class VFR_TransitStandbyScript : ScriptGenerator
    {
        public enum Mode
        {
            UkRemainOutside,
            UsCallsignStandby,
            UsNoCallsignStandby,
            UsBravoStandby
        }

        private readonly Mode mode;

        /// <summary>
        /// The default is the UK wording, so US callers must pass a mode explicitly.
        /// </summary>
        public VFR_TransitStandbyScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            Mode mode = Mode.UkRemainOutside)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.mode = mode;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            // ── ATC transmission ──
            atcComm = script.NewAtcCommunication();

            switch (mode)
            {
                case Mode.UsCallsignStandby:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, standby.",
                        $"{callsignSpoken}, standby.");
                    // This info box tells the player that answering with the callsign establishes
                    // two-way contact and therefore authorises entry.
                    atcComm.infoBoxItemData.NewInfoBoxItem("Standby", "Two-way established<br>Entry authorized");
                    break;

                case Mode.UsNoCallsignStandby:
                {
                    // Controller says "Aircraft calling" instead of a callsign.
                    string name     = ControllerAI.CommDetails?.commName;
                    string callerText   = string.IsNullOrEmpty(name) ? "Aircraft calling" : $"Aircraft calling {name}";
                    atcComm.transmission.NewPhrase(
                        $"{callerText}, standby.",
                        $"{callerText}, standby.");
                    // Without the callsign there is no two-way contact, and the box tells the
                    // player the aircraft must stay outside.
                    atcComm.infoBoxItemData.NewInfoBoxItem("Standby", "NOT acknowledged<br>Remain outside");
                    break;
                }

                case Mode.UsBravoStandby:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, standby, remain outside the Bravo airspace.",
                        $"{callsignSpoken}, standby, remain outside the Bravo airspace.");
                    atcComm.infoBoxItemData.NewInfoBoxItem("Standby", "Remain outside<br>the Bravo");
                    break;

                // The default case also covers UkRemainOutside, which adds no info box.
                default:
                    atcComm.transmission.NewPhrase(
                        $"{callsignText}, remain outside controlled airspace, I'll call you back.",
                        $"{callsignSpoken}, remain outside controlled airspace, I'll call you back.");
                    break;
            }

            // ── Pilot readback ──
            // UsNoCallsignStandby: no readback.
            if (mode == Mode.UsNoCallsignStandby)
                return script;

            pilotComm = script.NewPilotCommunication();
            // The text and spoken switches must keep the same cases so that both forms describe
            // the same readback.
            string readback = mode switch
            {
                Mode.UsCallsignStandby  => $"Standing by, {callsignText}.",
                Mode.UsBravoStandby     => $"Remaining outside the Bravo, {callsignText}.",
                _                       => $"Remaining outside controlled airspace, {callsignText}."
            };
            string readbackSpoken = mode switch
            {
                Mode.UsCallsignStandby  => $"Standing by, {callsignSpoken}.",
                Mode.UsBravoStandby     => $"Remaining outside the Bravo, {callsignSpoken}.",
                _                       => $"Remaining outside controlled airspace, {callsignSpoken}."
            };
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true, readback, readbackSpoken);
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
