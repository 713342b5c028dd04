using AICommunicationSystem.VFR;
using System.Collections.Generic;

/// <summary>
/// Evaluates the pilot's response to the join clearance.
/// Two outcomes:
///   1. Pilot confirmed (no alternative join type requested) — script does nothing further.
///   2. Pilot asked for a different join type — push the clearance script for the
///      requested join type.
/// </summary>
namespace AICommunicationSystem.VFR {
/// <summary>
/// Runs after the join clearance and decides from the cached words whether the pilot asked for
/// another join type.
/// </summary>
public class UK_VFR_JoinTypeResultEvaluatorScript : ScriptGenerator {
    // The join type that was assigned in the combined clearance script
    private readonly VFRJoinType assignedJoinType;

    /// <param name="targetAircraft">The aircraft receiving result evaluation</param>
    /// <param name="controllerAI">The ATC controller</param>
    /// <param name="isProxy">Whether this aircraft is a proxy for communication</param>
    /// <param name="assignedJoinType">The join type assigned to this aircraft</param>
    public UK_VFR_JoinTypeResultEvaluatorScript(
        Aircraft targetAircraft,
        ControllerAI controllerAI,
        bool isProxy,
        VFRJoinType assignedJoinType)
        : base(targetAircraft, controllerAI, isProxy) {
        this.assignedJoinType = assignedJoinType;
    }

    public override Script GenerateScript() {
        CommonData commonData = this.ControllerAI.CommonData;
        Script script = new Script(OnScriptComplete);

        List<string> cachedWords = commonData.SpeechTranscription.Words;
        if (cachedWords.Count == 0) cachedWords = commonData.SpeechTranscription.LastWords;

        // Determine whether the pilot is requesting something at all.
        // If the utterance contains "request", the pilot is asking for a specific join type —
        // distinguish between the three types so we push the right script.
        bool isIntentionsResponse = false;
        foreach (string word in cachedWords)
        {
            // Any word containing "request" counts, so "requesting" matches too. Without it,
            // join-type words are ignored, which stops a readback such as "join overhead" from
            // being taken as a request.
            if (word.ToLower().Contains("request"))
            {
                isIntentionsResponse = true;
                break;
            }
        }

        bool isOverhead = false, isStraight = false, isDownwind = false;
        if (isIntentionsResponse)
        {
            foreach (string word in cachedWords)
            {
                string w = word.ToLower();
                // Checks run in the order overhead, straight, downwind. The first requested type
                // that differs from the assigned one wins. Asking for the type already assigned
                // pushes nothing.
                if (w.Contains("overhead"))  isOverhead  = true;
                if (w.Contains("straight"))  isStraight  = true;
                if (w.Contains("downwind"))  isDownwind  = true;
            }
        }

        // Push the clearance script for a requested join type that differs from the assigned one.
        if (isOverhead && assignedJoinType != VFRJoinType.Overhead)
        {
            script.NewEvaluatorCommunication(false).pushScriptOnStart =
                new UK_VFR_OverheadJoinClearanceScript(
                    TargetAircraft, ControllerAI, IsProxy);
        }
        else if (isStraight && assignedJoinType != VFRJoinType.StraightIn)
        {
            script.NewEvaluatorCommunication(false).pushScriptOnStart =
                new UK_VFR_StraightInClearanceScript(
                    TargetAircraft, ControllerAI, IsProxy);
        }
        else if (isDownwind && assignedJoinType != VFRJoinType.Downwind)
        {
            // Downwind is handled by the base UK_VFR_JoinClearanceScript, not the alternatives
            // script, so no alternatives are offered again.
            script.NewEvaluatorCommunication(false).pushScriptOnStart =
                new UK_VFR_JoinClearanceScript(
                    TargetAircraft, ControllerAI, IsProxy);
        }
        // Otherwise the pilot confirmed the join type — no further response needed.

        return script;
    }
}
}
