using System.Collections.Generic;
using UnityEngine;

//Player-only diagnostics for the CPDLC *sector-handoff* path.
//
//Question it answers (per aircraft, player only): at the moment of a CPDLC contact handoff, how long is
//that aircraft with NO controller - i.e. not under "your" controller and not yet "under your control"
//with the next sector? Reuses the existing EventLogger ([EVENT][time]ClassName: message) so it shows in
//the normal game log; no file I/O, fails soft.
//
//Wiring (all player-only, all via SafeCall from existing MonoBehaviours):
//   FlightDataReceiver.OnPostedFrequencyChange  -> OnHandoffIssued   (a handoff was pushed to this AI)
//   AICommunicationSystem.PostedMessage         -> OnCpdlcContactSent(handoff sent over CPDLC)
//   AICommunicationSystem.HandleResponseMessage -> OnCpdlcHandoffResponse(pilot WILCO/STANDBY mrn + match)
//   AIControl.ScriptConcluded (CPDLC timeout)   -> OnCpdlcHandoffTimeout  (reverted to voice)
//   FlightDataReceiver.OnAircraftAnnounced      -> OnAircraftAnnounced (controller-less window CLOSES)
//   AircraftsManager.RemoveAircraft / DestroyPlaneManuallyStatic -> OnAircraftRemoved
public static class CpdlcHandoffDiagnostics
{
    /// <summary>
    /// A fixed prefix so these lines can be filtered in the game log.
    /// </summary>
    private const string TAG = "[CPDLCHandoff]";

    private class Record
    {
        public float issuedTime;
        public string fromController;
        public string toController;
        public string toFreq;

        /// <summary>
        /// Values taken at issue time, so the resolve line can compare them with the state when the
        /// window closes.
        /// </summary>
        public int issuedAlt;          //feet, at the moment the old controller issued the handoff
        public int issuedDistToTod;    //NM to top-of-descent, same moment
        public bool issuedHadDescentInstruction;

        public string contactMsgId;    //set once the CPDLC "contact" is actually sent
        public bool wentCpdlc;
        public int timeoutCount;
    }

    /// <summary>
    /// One open record per aircraft; it is static, so records survive scene loads until resolved.
    /// </summary>
    private static readonly Dictionary<Aircraft, Record> open = new Dictionary<Aircraft, Record>();

    //The old controller has just handed an aircraft off (CurrentController already reassigned to the new one
    //at this exact instant by DisableAircraftData -> the new COMM window opens HERE).
    public static void OnHandoffIssued(Aircraft ac, AICommunicationSystem.ControllerAI from,
        AICommunicationSystem.ControllerAI to, string toFreq)
    {
        // Only the player's aircraft are tracked; other calls are ignored.
        if (ac == null || !ac.IsPlayer) return;

        // A second handoff before adoption replaces the earlier record, which is logged as
        // unresolved.
        if (open.TryGetValue(ac, out Record prev))
        {
            EventLogger.Log(
                $"{TAG} UNRESOLVED cs={Cs(ac)} expectedNext={prev.toController} " +
                $"| superseded by a NEW handoff before next-sector adopt (open for {Since(prev):0.0}s)");
        }

        Record r = new Record
        {
            issuedTime = Time.time,
            fromController = SafeName(from),
            toController = SafeName(to),
            toFreq = toFreq,
            issuedAlt = SafeAlt(ac),
            issuedDistToTod = SafeDistToTod(ac),
            issuedHadDescentInstruction = SafeHasDescent(ac)
        };
        open[ac] = r;

        EventLogger.Log(
            $"{TAG} ISSUED cs={Cs(ac)} from={r.fromController} to={r.toController} freq={r.toFreq} " +
            $"| {Ctx(ac)} | old sector handed off (descents stop here until next sector adopts)");
    }

    //The "contact X on Y" was actually composed & sent (script type selected "cpdlc").
    public static void OnCpdlcContactSent(Aircraft ac, string msgId, string content)
    {
        if (ac == null || !ac.IsPlayer) return;

        // A contact sent with no open handoff is still logged but leaves no state.
        if (!open.TryGetValue(ac, out Record r))
        {
            EventLogger.Log($"{TAG} CPDLC-SENT (no open record) cs={Cs(ac)} msgId={msgId} content=\"{content}\"");
            return;
        }

        r.contactMsgId = msgId;
        r.wentCpdlc = true;
        EventLogger.Log(
            $"{TAG} CPDLC-SENT cs={Cs(ac)} msgId={msgId} content=\"{content}\" " +
            $"| sinceIssued={Since(r):0.0}s (now awaiting player WILCO)");
    }

    //Player replied (WILCO/STANDBY) - logged regardless of whether it matched, to expose clobbered MRNs.
    public static void OnCpdlcHandoffResponse(Aircraft ac, string responseMrn, string trackedMsgId,
        bool mrnMatch, bool isConfirmation)
    {
        if (ac == null || !ac.IsPlayer) return;

        // The lookup result is not checked; the response is logged whether or not a record exists.
        open.TryGetValue(ac, out Record r);
        EventLogger.Log(
            $"{TAG} CPDLC-RESPONSE cs={Cs(ac)} confirmation={isConfirmation} responseMrn={responseMrn} " +
            $"trackedMsgId={trackedMsgId} mrnMatch={mrnMatch}" +
            (r != null ? $" | sinceIssued={Since(r):0.0}s" : " | (no open record)") +
            (mrnMatch ? "" : "  <-- WARNING: response MRN does not match tracked instruction (possible clobbered/overlapped handoff)"));
    }

    //CPDLC timeout -> aircraft revert to voice and keep flying under "your control" (the exact hole).
    public static void OnCpdlcHandoffTimeout(Aircraft ac, string scriptType, float waitedSeconds)
    {
        if (ac == null || !ac.IsPlayer) return;

        // Timeouts with no open record are ignored without logging.
        if (!open.TryGetValue(ac, out Record r)) return;

        r.timeoutCount++;
        EventLogger.Log(
            $"{TAG} CPDLC-TIMEOUT cs={Cs(ac)} script={scriptType} waited={waitedSeconds:0.0}s " +
            $"timeoutCount={r.timeoutCount} | reverting to voice; aircraft controller-less " +
            $"(sinceIssued={Since(r):0.0}s) | {Ctx(ac)}");
    }

    //The new controller adopted (FlightDataReceiver.OnAircraftAnnounced) - window CLOSES here.
    public static void OnAircraftAnnounced(AICommunicationSystem.ControllerAI by, Aircraft ac)
    {
        if (ac == null || !ac.IsPlayer) return;

        if (!open.TryGetValue(ac, out Record r)) return; 

        float controllerlessSeconds = Since(r);
        // This is the only place a record is removed, so each handoff resolves at most once.
        open.Remove(ac);

        EventLogger.Log(
            $"{TAG} RESOLVED cs={Cs(ac)} announcedBy={SafeName(by)} expectedNext={r.toController} " +
            $"| CONTROLLER-LESS WINDOW = {controllerlessSeconds:0.0}s | viaCpdlc={r.wentCpdlc} " +
            $"timeouts={r.timeoutCount} " +
            $"| atIssue[alt={r.issuedAlt} distToTod={r.issuedDistToTod} descentInstr={r.issuedHadDescentInstruction}] " +
            $"| now[{Ctx(ac)}] | descents resume here");
    }

    //Old sector released the aircraft (leaking/released) while the handoff was still unresolved - a missed
    //handoff (aircraft left the old sector's area/CTR shell before the new one announced).
    public static void OnAircraftRemoved(Aircraft ac)
    {
        if (ac == null) return;
        // The record stays open; the window keeps running until the new controller announces.
        if (!open.TryGetValue(ac, out Record r)) return;

        EventLogger.Log(
            $"{TAG} OLD-SECTOR-RELEASED cs={Cs(ac)} expectedNext={r.toController} " +
            $"| sinceIssued={Since(r):0.0}s (window still open — awaiting next-sector adopt)");
    }

    // ------------------------------------------------------------------ helpers

    private static float Since(Record rec)
    {
        return Time.time - rec.issuedTime;
    }

    private static string Cs(Aircraft ac)
    {
        // Each helper catches everything and returns a marker (?, -1, false), so logging never
        // throws into the caller.
        try { return ac.AircraftData.CallsignText; } catch { return "?"; }
    }

    private static string Ctx(Aircraft ac)
    {
        try
        {
            AircraftStateFlags f = ac.AircraftStateFlags;
            return $"alt={SafeAlt(ac)} distToTod={f.distanceToTod} hasDescentInstr={f.hasDescentInstruction} reachedCruise={f.hasReachedCruise}";
        }
        catch { return "ctx=?"; }
    }

    private static int SafeAlt(Aircraft ac)
    {
        // The altitude is cut to a whole number, not rounded.
        try { return (int)ac.AircraftData.Altitude; } catch { return -1; }
    }

    private static int SafeDistToTod(Aircraft ac)
    {
        try { return ac.AircraftStateFlags.distanceToTod; } catch { return -1; }
    }

    private static bool SafeHasDescent(Aircraft ac)
    {
        try { return ac.AircraftStateFlags.hasDescentInstruction; } catch { return false; }
    }

    private static string SafeName(AICommunicationSystem.ControllerAI c)
    {
        try { return c != null ? c.CommDetails.commName + "/" + c.CommDetails.commValue : "(none)"; }
        catch { return "?"; }
    }
}
