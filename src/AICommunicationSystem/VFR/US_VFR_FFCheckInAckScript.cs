/*
 * Acknowledges a pilot's check-in with one ATC transmission offered in several wordings. The
 * wordings are built from an optional one-time greeting, the facility name and an optional
 * altimeter clause. When that clause is present, two more wordings are added: one naming the
 * facility without its type word before the altimeter, and one without "roger". The info box then
 * shows the aircraft's current service type and, when a label is returned, the altimeter value.
 */
using System.Text.Json;
using Newtonsoft.Json;
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US: acknowledges the pilot's check-in with an optional greeting, the facility
    /// name and, where available, the altimeter setting; the info panel shows the
    /// active service.
    /// </summary>
    public class US_VFR_FFCheckInAckScript : ScriptGenerator
    {
        public US_VFR_FFCheckInAckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            var (ackS, ackSpk, ackValLabel, ackVal) =
                ScriptCommon.ReturnAltimeterClauseForFacility(this.ControllerAI, TargetAircraft);

            string facilityName = this.ControllerAI.CommDetails.commName;
            // A non-empty greeting is trimmed and given a leading space, so with no greeting the
            // phrase reads "<callsign>, <facility>, roger..." without a doubled space.
            string aircraftGreetingOptional = ScriptCommon.GreetingOnce(this.ControllerAI.CommonData, TargetAircraft);
            string greetingClause = string.IsNullOrEmpty(aircraftGreetingOptional) ? ""
                : " " + aircraftGreetingOptional.Trim();
            // Removes a trailing comma from the greeting for the variant without "roger", where
            // the altimeter clause follows directly.
            string greetingStripped = greetingClause.TrimEnd(',');

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                $"{callsignText},{greetingClause} {facilityName}, roger{ackS}.",
                $"{callsignSpoken},{greetingClause} {facilityName}, roger{ackSpk}.");
            atcComm.transmission.NewPhrase(
                $"{callsignText},{greetingClause} roger{ackS}.",
                $"{callsignSpoken},{greetingClause} roger{ackSpk}.");

            // With an altimeter clause: variant naming the facility (without its type word)
            // in front of the altimeter, and a variant without "roger".
            if (!string.IsNullOrEmpty(ackS))
            {
                string shortName = facilityName;
                foreach (string suffix in new[] { " approach", " departure", " center", " tower" })
                {
                    // Comparison is case-insensitive but the cut keeps the original casing, and
                    // only the first matching suffix is removed, e.g. "Boston Approach" becomes
                    // "Boston".
                    if (shortName.ToLowerInvariant().EndsWith(suffix))
                    {
                        shortName = shortName.Substring(0, shortName.Length - suffix.Length);
                        break;
                    }
                }
                // The short name is inserted only where the clause contains ", altimeter";
                // otherwise this variant repeats the plain "roger" wording.
                atcComm.transmission.NewPhrase(
                    $"{callsignText},{greetingClause} roger{ackS.Replace(", altimeter", ", " + shortName + " altimeter")}.",
                    $"{callsignSpoken},{greetingClause} roger{ackSpk.Replace(", altimeter", ", " + shortName + " altimeter")}.");
                atcComm.transmission.NewPhrase($"{callsignText},{greetingStripped}{ackS}.", $"{callsignSpoken},{greetingStripped}{ackSpk}.");
            }

            string animatedServiceText;
            // Basic and Traffic have their own labels; every other service type is shown as
            // "Flight Following".
            switch (TargetAircraft.AircraftStateFlags.flightServiceType)
            {
                case AircraftStateFlags.FlightServiceType.Basic:
                    animatedServiceText = "Basic Service";
                    break;
                case AircraftStateFlags.FlightServiceType.Traffic:
                    animatedServiceText = "Traffic Service";
                    break;
                default:
                    animatedServiceText = "Flight Following";
                    break;
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Service", animatedServiceText);
            if (ackValLabel != null)
                atcComm.infoBoxItemData.NewInfoBoxItem(ackValLabel, ackVal);
            atcComm.infoBoxItemData.additive = false;

            return script;
        }

        public override void OnScriptComplete()
        {
            this.ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
