/*
 * Base for generators that each build one Script, or a CPDLC script, for a target aircraft and
 * controller. Subclasses override GenerateScript and use the protected scratch fields to hold the
 * communication, action and evaluator they are filling. The callsign properties read the
 * aircraft's data on every access. OnScriptComplete is a virtual hook that a subclass can pass to
 * its Script as the completion callback.
 */
using System.Collections.Generic;
namespace AICommunicationSystem
{
    public abstract class ScriptGenerator : IScriptGenerator
    {
        public ControllerAI ControllerAI { get; protected set; }
        public Aircraft TargetAircraft { get; protected set; }
        public bool IsProxy { get; protected set; }
        public bool TryHandleAsCPDLC { get; set; }
        /// <summary>
        /// If this script has linked scripts to push when it is run, add them to this list.
        /// </summary>
        public List<ScriptGenerator> LinkedScripts { get; protected set; } = new List<ScriptGenerator>();
        public ScriptGenerator(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
        {
            TargetAircraft = targetAircraft;
            ControllerAI = controllerAI;
            IsProxy = isProxy;
        }

        //common formatting for frequently used variables
        protected PilotCommunication pilotComm;
        protected AtcCommunication atcComm;
        protected TrafficCommunication trafficComm;
        protected PlayerAutoCommunication playerAutoComm;
        protected PlayerAction action;
        protected ParseEvaluator evaluator;
        protected string phrase;
        protected string callsignText => TargetAircraft.AircraftData.CallsignText;
        protected string callsignSpoken => TargetAircraft.AircraftData.CallsignSpoken;
        protected string callsignTextFull => TargetAircraft.AircraftData.CallsignTextFull;
        protected string callsignSpokenFull => TargetAircraft.AircraftData.CallsignSpokenFull;
        protected string callsignNumber => TargetAircraft.AircraftData.FlightNumber;
        /// <summary>
        /// Uses the airport's own flag when Airport is not null, and otherwise whether the area
        /// code starts with "Z". Either way, the build's EnableMetricAltitude must also be true.
        /// </summary>
        protected bool useMetricAltitude => (ControllerAI.Airport?.usesMetricAltitude ?? ControllerAI.AreaCode.StartsWith("Z")) && ControllerAI.CommonData.VersionMaster.BuildVersion.EnableMetricAltitude;
        protected string callsignKeyword => TargetAircraft.AircraftData.CallsignKeyword;
        /// <summary>
        /// The base versions return null, so a generator that overrides neither one produces no
        /// script.
        /// </summary>
        public virtual Script GenerateScript()
        {
            return null;
        }

        public virtual CPDLCScript GenerateCpdlcScript()
        {
            return null;
        }

        public virtual void OnScriptComplete()
        {
        }

        public void SetTryHandleAsCPDLC()
        {
            TryHandleAsCPDLC = true;
        }
    }
}
