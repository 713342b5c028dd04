/*
 * Minimal template for a traffic-in-sight exchange. GenerateScript creates a Script completed
 * through the inherited OnScriptComplete and lets the regional subclass add every transmission; no
 * fields or state flags are touched here.
 */
namespace AICommunicationSystem.VFR {
    public abstract class VFR_TrafficInSightScriptBase : ScriptGenerator {
        protected VFR_TrafficInSightScriptBase(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        public override Script GenerateScript() {
            Script script = new Script(OnScriptComplete);
            BuildTrafficInSightCommunication(script);
            return script;
        }

        protected abstract void BuildTrafficInSightCommunication(Script script);
    }
}
