using System.Collections.Generic;
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem
{
    /// <summary>
    /// Checks that transponders display the assigned squawk. Squawk codes assigned by ATC are
    /// entered into the transponder manually. Detect and correct mistakes after a short grace
    /// period, with a limited number of reminders per assignment.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/Common/Squawk Verification Listener")]
    public class SquawkVerificationListener : AITaskBase
    {
        [Tooltip("Tolerance window after a new squawk is assigned before the first nag. Lets the pilot dial the code without being chased.")]
        [SerializeField, Range(5f, 60f)] float toleranceSeconds = 15f;

        [Tooltip("Minimum spacing between nags on the same assignment.")]
        [SerializeField, Range(15f, 90f)] float nagSpacingSeconds = 25f;

        [Tooltip("Maximum nags before falling silent on this assignment (no point shouting forever).")]
        [SerializeField, Range(1, 4)] int maxNagCount = 2;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Checked once, before the scan, so nothing is marked or re-armed while the frequency
            // is in use.
            if (atcAI.AreCommsBusy()) return (false, null, null);
            for (int i = 0; i < atcAI.AllControlledAircraft.Count; i++)
            {
                Aircraft ac = atcAI.AllControlledAircraft[i];
                if (ac == null || !ac.IsPlayer) continue;

                // Tuned-to-this-service only: an assigned-but-untuned player isn't this
                // service's concern, and the comms-busy gate then only delays the nag until
                // the pilot actually comes on frequency.
                if (ac.TunedControllerAI != atcAI) continue;

                // Not while handed off or not yet announced.
                if (!atcAI.ReturnAircraftAnnouncedAndNotHandedOff(ac)) continue;

                // Airborne aircraft only.
                if (ac.AircraftData.IsOnGround) continue;

                var flags = ac.AircraftStateFlags;
                string assigned = flags.assignedSquawk;
                if (string.IsNullOrEmpty(assigned)) continue;

                // Re-arm on a change of the assigned code or on a first sighting.
                if (flags.verifiedAssignedSquawk != assigned)
                {
                    // Re-arming restarts the tolerance window. The -1 for lastSquawkNagAt means
                    // "never nagged", which the spacing check relies on.
                    flags.verifiedAssignedSquawk = assigned;
                    flags.assignedSquawkAt = Time.time;
                    flags.squawkNagCount = 0;
                    flags.lastSquawkNagAt = -1f;
                }

                // No reminders for an assigned conspicuity code.
                if (FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(assigned)) continue;

                // See AircraftStateFlags: no nudge while a VFR transit message or clearance
                // is still pending.
                if (flags.vfrTransitAwaitingMessage || flags.vfrTransitPendingClearance) continue;

                // A transponder that is off doesn't transmit the squawk, so the comparison
                // would always fail. Ask once for the transponder mode instead of nagging about codes.
                string code = ac.AircraftData.TransponderValue;
                // transponderOffReminder is never reset here, so the mode check is asked only once
                // per aircraft, even after a new code is assigned.
                if (ac.IsTransponderOff())
                {
                    if (flags.transponderOffReminder) continue;
                    // The same grace period applies to the transponder-off prompt as to code nags.
                    if (Time.time - flags.assignedSquawkAt < toleranceSeconds) continue;
                    flags.transponderOffReminder = true;
                    return (true, new CheckTransponderModeScript(ac, atcAI, isProxy), ac);
                }

                // "1200" and "120" both compare as "1200"; a null code compares as empty, which
                // never equals a non-empty assigned code.
                string displayed = NormaliseSquawk(code);
                string wanted = NormaliseSquawk(assigned);

                if (displayed == wanted)
                {
                    // Correct code dialled in: reset the nag count for this assignment.
                    if (flags.squawkNagCount != 0) flags.squawkNagCount = 0;
                    // Resetting means a later mistake on the same assignment gets the full
                    // maxNagCount again.
                    continue;
                }

                float now = Time.time;
                if (now - flags.assignedSquawkAt < toleranceSeconds) continue;
                if (flags.squawkNagCount >= maxNagCount) continue;
                // A value of 0 or below means "not yet nagged", so the first nag isn't held back
                // by the spacing.
                if (flags.lastSquawkNagAt > 0f && now - flags.lastSquawkNagAt < nagSpacingSeconds)
                    continue;

                flags.squawkNagCount++;
                flags.lastSquawkNagAt = now;
                // The first nag is mild and later ones are firm. With maxNagCount 1, only a mild
                // nag is ever issued.
                bool firm = flags.squawkNagCount >= 2;
                ScriptGenerator script = new SquawkVerificationScript(ac, atcAI, isProxy, assigned, firm);
                return (true, script, ac);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }

        // Pads codes shorter than four digits with leading zeros so assigned and displayed
        // codes compare alike.
        private static string NormaliseSquawk(string s)
        {
            // Null and empty both become empty, so a missing value never throws.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            s = s.Trim();
            // Codes of four or more characters are left as they are.
            if (s.Length >= 4) return s;
            // Leading zeros only: "7" becomes "0007".
            return s.PadLeft(4, '0');
        }
    }
}
