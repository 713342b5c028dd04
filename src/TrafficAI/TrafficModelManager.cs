/*
 * Loads traffic aircraft liveries from installed community packages and from MSFS 2024 livery
 * data, indexes them into lookup tables and picks a livery for each traffic flight.
 * MatchingInitialize clears the state, applies the configured author priority, finds the community
 * folder, collects aircraft.cfg paths, parses them into Livery records and builds the lookup
 * tables. On MSFS 2024 with SimConnect, a coroutine later checks for BravoATG liveries and, if it
 * finds them, adds them and rebuilds the tables. MatchLiveries walks a chain of lookups from
 * tail-specific models down to blank-airline models of fallback types. Within a step,
 * ModelOrdering decides which author wins and a random pick varies the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using ATC;

namespace TrafficAI
{
    public class TrafficModelManager : MonoBehaviour
    {
        /// <summary>
        /// Full paths of every aircraft.cfg found by GetFiles; GenerateModels reads them in this
        /// order.
        /// </summary>
        List<string> aircraftFiles = new List<string>();
        /// <summary>
        /// Master list of parsed liveries. Every table below is derived from it by
        /// RebuildLookupDictionaries, so additions only become matchable after a rebuild.
        /// </summary>
        List<Livery> aircraftModels = new List<Livery>();
        /// <summary>
        /// Subset of aircraftModels whose airline is one of AirlineBlanks; these feed the type-only
        /// tables used when no airline-specific livery fits.
        /// </summary>
        List<Livery> aircraftModelsWithBlanks = new List<Livery>();
        /// <summary>
        /// Keyed by normalized registration so a tail lookup finds a model painted for that exact
        /// aircraft.
        /// </summary>
        Dictionary<string, List<Livery>> liveryByRegistration = new Dictionary<string, List<Livery>>();
        Dictionary<string, List<Livery>> liveryByIcaoAirline = new Dictionary<string, List<Livery>>();
        /// <summary>
        /// Keyed by the first three characters of the model string, or the first four when the
        /// fourth is 'X' (for example "ABCX..." gives "ABCX"). Non-cargo liveries only.
        /// </summary>
        Dictionary<string, List<Livery>> liveryByModel = new Dictionary<string, List<Livery>>();
        Dictionary<string, List<Livery>> liveryByIcaoAirlineForCargo = new Dictionary<string, List<Livery>>();
        Dictionary<string, List<Livery>> liveryByModelForCargo = new Dictionary<string, List<Livery>>();
        /// <summary>
        /// Keyed by ICAO type and filled only from aircraftModelsWithBlanks; the ForCargo twin
        /// holds the cargo half of the same split.
        /// </summary>
        Dictionary<string, List<Livery>> liveryByIcaoTypeWithBlanks = new Dictionary<string, List<Livery>>();
        Dictionary<string, List<Livery>> liveryByIcaoTypeWithBlanksForCargo = new Dictionary<string, List<Livery>>();
        /// <summary>
        /// An airline equal to the empty string also counts as blank, so liveries whose
        /// icao_airline is present but empty land in the blank tables.
        /// </summary>
        string[] AirlineBlanks = new string[] { "ZZZ", "ZZZZ", "JFL", "GA2T", "GA2J", "" }; // Airline values we treat as blanks
        /// <summary>
        /// Author preference, highest first. Every selection step walks this array and stops at the
        /// first author with candidates; an author not listed here is never chosen by those walks.
        /// MatchingInitialize overwrites entries in place, and nothing resets them between
        /// sessions.
        /// </summary>
        ModelAuthor[] ModelOrdering = new ModelAuthor[] { ModelAuthor.FSLTL, ModelAuthor.AIG, ModelAuthor.JF, ModelAuthor.BravoATG, ModelAuthor.GAMOD };

        // Thread-safe random number generator for multi-threaded contexts
        private static readonly ThreadLocal<System.Random> threadRandom = new ThreadLocal<System.Random>(
            () => new System.Random(Guid.NewGuid().GetHashCode())
        );

        // Painted-brand suffixes of BravoATG livery names with the IATA code of the brand,
        // ordered longest-first so the scan can stop on the first match. The brand's ICAO
        // is looked up in the operator data among the rows of the livery's own carrier.
        private static readonly (string suffix, string paintIata)[] s_bravoPaintBrandSuffixes =
        {
            ("lufthansa_cityline", "LH"),
            ("deltaconnection",    "DL"),
            ("unitedexpress",      "UA"),
            ("americaneagle",      "AA"),
            ("klmcityhopper",      "KL"),
            ("aerlingusreg",       "EI"),
            ("acexpress",          "AC"),
            ("aerlingus",          "EI"),
            ("aircanada",          "AC"),
            ("iberia",             "IB"),
            ("united",             "UA"),
            ("delta",              "DL"),
            ("klm",                "KL"),
            ("sas",                "SK"),
            ("ame",                "AA"),
        };
        
        /// <summary>
        /// Progress of the BravoATG check: NotProbed until GenerateModels decides, Probing while
        /// the coroutine waits on SimConnect, then Available or NotAvailable for the rest of the
        /// session.
        /// </summary>
        public enum BravoATGProbeStatus
        {
            NotProbed,
            Probing,
            Available,
            NotAvailable
        }

        public BravoATGProbeStatus BravoATGStatus { get; private set; } = BravoATGProbeStatus.NotProbed;

        /// <summary>
        /// Assigned in the Unity inspector.
        /// </summary>
        [SerializeField] private AIAircraftManager aiAircraftManager;
        /// <summary>
        /// Assigned in the Unity inspector; MatchingInitialize reads its ModelPriorities without a
        /// null check on the component itself.
        /// </summary>
        [SerializeField] private ModelPriorityValue modelPriorityValue;

        public void MatchingInitialize(bool simconnectEnabled, bool isMSFS2024, CommonData commonData)
        {
            // Built first because matching reads FallbackTypesByIcao from the same aircraft type
            // data.
            commonData?.AircraftTypes?.EnsureDictionariesBuilt();
            // Clear collections to ensure clean state for each new simulation session
            aircraftFiles.Clear();
            // The lookup dictionaries are replaced wholesale on rebuild; clearing them here still
            // matters because a match issued before GenerateModels finishes must not see the last
            // session's liveries.
            aircraftModels.Clear();
            aircraftModelsWithBlanks.Clear();
            liveryByIcaoAirline.Clear();
            liveryByIcaoAirlineForCargo.Clear();
            liveryByModel.Clear();
            liveryByModelForCargo.Clear();
            liveryByIcaoTypeWithBlanks.Clear();
            liveryByIcaoTypeWithBlanksForCargo.Clear();
            liveryByRegistration.Clear();
            // Runs before GetFiles and GenerateModels on purpose: ExtractFltsimSections checks
            // ModelOrdering[0] to decide whether AIG registrations are expanded, so the priority
            // must already be set when files are parsed.
            if (modelPriorityValue.ModelPriorities != null)
                for (int i = 0; i < modelPriorityValue.ModelPriorities.Count() && i < ModelOrdering.Count(); i++)
                {
                    // Each priority value maps to one author at slot i. The loop covers at most
                    // the five slots of ModelOrdering. An unrecognized value, or a slot past the
                    // end of the priority list, keeps whatever author was already there.
                    switch (modelPriorityValue.ModelPriorities[i])
                    {
                        case (int)ModelPriorityValue.ModelMatchingPriorityService.FSLTL:
                            ModelOrdering[i] = ModelAuthor.FSLTL;
                            break;
                        case (int)ModelPriorityValue.ModelMatchingPriorityService.AIG:
                            ModelOrdering[i] = ModelAuthor.AIG;
                            break;
                        case (int)ModelPriorityValue.ModelMatchingPriorityService.FSTraffic:
                            ModelOrdering[i] = ModelAuthor.JF;
                            break;
                        case (int)ModelPriorityValue.ModelMatchingPriorityService.BravoATG:
                            ModelOrdering[i] = ModelAuthor.BravoATG;
                            break;
                    }
                }
            // Returns the community folder path; in the editor without SimConnect this is the
            // debug model folder, and it can also be "" or the drive root when no config entry is
            // found.
            string communityFolder = FindCommunity(simconnectEnabled, isMSFS2024);
            EventLogger.Log("----------------------------", true);
            EventLogger.Log("[CommunityFolder] " + communityFolder, true);
            EventLogger.Log("----------------------------", true);
            EventLogger.Log("", true);
            // Must run before GenerateModels, which only reads the paths this step collects.
            GetFiles(communityFolder, simconnectEnabled, commonData);
            GenerateModels(commonData, simconnectEnabled);
        }

        /// <summary>
        /// Counts entries in aircraftModels, so AIG registration copies and BravoATG painted-brand
        /// aliases are each counted as separate liveries.
        /// </summary>
        public int CountLiveriesOfType(ModelAuthor modelAuthor)
        {
            return aircraftModels.Where(aLivery => aLivery.modelAuthor == modelAuthor).Count();
        }

        // Thread-safe random number generator that can be called from main thread or background threads
        private static int GetThreadSafeRandomInt(int min, int max)
        {
            // Each thread gets its own System.Random, seeded from a new Guid's hash so threads
            // started together do not share a sequence. The max bound is exclusive, so (0, n)
            // yields an index from 0 to n-1.
            return threadRandom.Value.Next(min, max);
        }

        // Candidates combined: model prefix, model prefix + "X", then the airline itself,
        // each from the cargo or non-cargo tables as requested.
        private Livery SelectLiveryByAuthorPriority(string icaoAirline, bool isCargo,
            Func<Livery, bool> typeMatch, bool requireBlankReg)
        {
            // A null or empty airline cannot key any table, so the step is skipped rather than
            // matching every livery.
            if (string.IsNullOrEmpty(icaoAirline))
                return null;

            var byModel = isCargo ? liveryByModelForCargo : liveryByModel;
            var byAirline = isCargo ? liveryByIcaoAirlineForCargo : liveryByIcaoAirline;

            // Candidates are pooled from three lookups. For airline "ABC" these are model-prefix
            // key "ABC", model-prefix key "ABCX", and airline key "ABC", all from the table half
            // chosen by isCargo.
            var firstUseCandidates = new List<Livery>();
            if (byModel.TryGetValue(icaoAirline, out var exactCargo) && exactCargo != null)
                firstUseCandidates.AddRange(exactCargo);
            if (byModel.TryGetValue(icaoAirline + "X", out var exactNoCargo) && exactNoCargo != null)
                firstUseCandidates.AddRange(exactNoCargo);
            if (byAirline.TryGetValue(icaoAirline, out var crossOpNoCargo) && crossOpNoCargo != null)
                firstUseCandidates.AddRange(crossOpNoCargo);

            if (firstUseCandidates.Count == 0)
                return null;

            // typeMatch chooses the type rule: exact type in the first pass, any fallback type in
            // the second. With requireBlankReg, liveries bound to a specific registration are kept
            // out, so a tail-specific paint is not given to a different aircraft. Distinct drops a
            // livery that came in through more than one lookup.
            var filtered = firstUseCandidates
                .Where(l => typeMatch(l) && (!requireBlankReg || string.IsNullOrEmpty(l.registration)))
                .Distinct()
                .ToList();
            if (filtered.Count == 0)
                return null;

            // Walk the preferred author order. The first author group that has
            // at least one candidate wins; a random livery of that group is returned.
            foreach (var priorityAuthor in ModelOrdering)
            {
                var priorityFiltered = filtered.Where(l => l.modelAuthor == priorityAuthor).ToList();
                if (priorityFiltered.Count > 0)
                {
                    int index = GetThreadSafeRandomInt(0, priorityFiltered.Count);
                    return priorityFiltered[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when nothing fits. Steps run in a fixed order and the first one that finds
        /// something wins: tail match, airline plus exact type, airline plus fallback types, AIG
        /// registration title, blank liveries of the type, MSFS 2024 liveries, then blank liveries
        /// of fallback types.
        /// </summary>
        public Livery MatchLiveries(string icaoAirline, string icaoType, string registration, string iataFlight, bool isCargo, CommonData commonData)
        {
            // Cannot match without an aircraft type
            if (string.IsNullOrEmpty(icaoType))
                return null;
                
            // Per-registration override: paint operator and cargo flag replace the
            // defaults when an override exists for this tail.
            bool overrideApplied = false;
            // The normalized registration serves both the override lookup and the tail tables; an
            // empty result skips every registration-based step below.
            string normalizedOverrideReg = StringUtilities.NormalizeRegistration(registration);
            if (!string.IsNullOrEmpty(normalizedOverrideReg)
                && commonData.LiveryRegistrationOverrides != null)
            {
                // Look up on the (reg,type) pair.
                var maybeOverride = commonData.LiveryRegistrationOverrides
                    .GetOverride(normalizedOverrideReg, icaoType);
                if (maybeOverride.HasValue)
                {
                    var ov = maybeOverride.Value;

                    if (!string.IsNullOrEmpty(ov.paintOperator))
                    {
                        icaoAirline = ov.paintOperator;
                        overrideApplied = true;
                    }

                    // Inherit keeps the caller's cargo flag; either other value forces it, which
                    // switches all later lookups to the cargo or non-cargo tables.
                    if (ov.cargo != LiveryRegistrationOverrides.CargoOverride.Inherit)
                        isCargo = (ov.cargo == LiveryRegistrationOverrides.CargoOverride.IsCargo);
                }
            }

            // The flight's IATA code can correct the operator ICAO.
            if (!overrideApplied && !string.IsNullOrEmpty(iataFlight))
            {
                // Only the first two characters are used as the IATA designator; for a flight
                // string "XY123" the code passed is "XY". Shorter strings pass "" instead.
                string extractedIata = iataFlight.Length >= 2 ? iataFlight.Substring(0, 2) : "";
                // When an override has already set the paint operator, this correction is skipped
                // so the override is not replaced.
                string correctedIcao = commonData.AirlineOperators.GetAirlineIcaoFromOperator(icaoAirline, extractedIata);
                if (!string.IsNullOrEmpty(correctedIcao))
                {
                    icaoAirline = correctedIcao;
                }
            }
            List<Livery> tempLiveries;

            // Tail-bound model wins over everything when one exists.
            if (!string.IsNullOrEmpty(normalizedOverrideReg) && liveryByRegistration.TryGetValue(normalizedOverrideReg, out tempLiveries))
            {
                // Several authors may ship a model for one tail; ordering by position in
                // ModelOrdering returns the most preferred one. An author absent from
                // ModelOrdering gets index -1 and sorts ahead of all listed authors.
                Livery returnLivery = tempLiveries.OrderBy(aLivery => Array.IndexOf(ModelOrdering, aLivery.modelAuthor)).FirstOrDefault();
                if (returnLivery != null)
                    return returnLivery;
            }

            // Return model by priority with some randomness to provide variations.
            Livery firstReturnLivery = SelectLiveryByAuthorPriority(icaoAirline, isCargo, l => l.icaoType == icaoType, requireBlankReg: true);
            if (firstReturnLivery != null)
                return firstReturnLivery;

            // 3) Fallback type list (existing logic)
            if (commonData.AircraftTypes.FallbackTypesByIcao.ContainsKey(icaoType))
            {
                // The fallback entry is a comma-separated list of type codes; entries are trimmed,
                // so "A319, A321" yields "A319" and "A321".
                var fallbackTypeList = commonData.AircraftTypes.FallbackTypesByIcao[icaoType].Split(',').Select(s => s.Trim()).ToList();
                // Fallback types may also return liveries that carry their own registration,
                // unlike the exact-type pass.
                Livery secondReturnLivery = SelectLiveryByAuthorPriority(icaoAirline, isCargo, l => fallbackTypeList.Contains(l.icaoType), requireBlankReg: false);
                if (secondReturnLivery != null)
                    return secondReturnLivery;
            }

            // 4) AIG registration mapping (existing logic)
            if (!string.IsNullOrEmpty(normalizedOverrideReg) && commonData.AigRegistrationMapping != null)
            {
                // Maps the tail to an AIG livery title; the match then needs an AIG livery with
                // that exact title, trying the requested type first and then its fallback types.
                string aigTitle = commonData.AigRegistrationMapping.GetLiveryFromAIGRegistration(normalizedOverrideReg);
                if (!string.IsNullOrEmpty(aigTitle))
                {
                    var aigFallbackTypes = commonData.AircraftTypes.FallbackTypesByIcao.ContainsKey(icaoType)
                        ? commonData.AircraftTypes.FallbackTypesByIcao[icaoType].Split(',').Select(s => s.Trim()).ToList()
                        : new List<string>();
                    
                    // First try with requested aircraft type
                    Livery aigLivery = aircraftModels.FirstOrDefault(l => l.modelAuthor == ModelAuthor.AIG && 
                                                                          l.title == aigTitle && 
                                                                          l.icaoType == icaoType);
                    
                    // If not found, try with fallback types
                    if (aigLivery == null)
                    {
                        aigLivery = aircraftModels.FirstOrDefault(l => l.modelAuthor == ModelAuthor.AIG && 
                                                                      l.title == aigTitle && 
                                                                      aigFallbackTypes.Contains(l.icaoType));
                    }
                    
                    if (aigLivery != null)
                        return aigLivery;
                }
            }

            // 5) Blank airline list (existing logic)
            if (isCargo)
            {
                // TryGetValue sets tempLiveries to null on a miss, so the null check below covers
                // a type with no blank liveries.
                liveryByIcaoTypeWithBlanksForCargo.TryGetValue(icaoType, out tempLiveries);
            }
            else
            {
                liveryByIcaoTypeWithBlanks.TryGetValue(icaoType, out tempLiveries);
            }
            if (tempLiveries != null && tempLiveries.Count > 0)
            {
                // Same author walk as SelectLiveryByAuthorPriority, but over liveries of the
                // requested type with no airline filter.
                foreach (var priorityAuthor in ModelOrdering)
                {
                    var priorityFiltered = tempLiveries.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();
                    if (priorityFiltered.Count > 0)
                    {
                        int index = GetThreadSafeRandomInt(0, priorityFiltered.Count);
                        return priorityFiltered[index];
                    }
                }
            }
            // MSFS 2024: try the simulator's own liveries when the setting allows it.
            if (commonData.PlayerData.simIs2024 && commonData.UseMS24GAModelsSetting.Value)
            {
                // Runs only after every installed-package step for the exact type has failed, and
                // before the last step that accepts blank liveries of fallback types.
                Livery ms24 = MatchLiveries2024Fallback(icaoAirline, icaoType, registration, iataFlight, isCargo, commonData);
                if (ms24 != null)
                    return ms24;
            }

            // 6) Final fallback type list with blanks (existing logic)
            if (commonData.AircraftTypes.FallbackTypesByIcao.ContainsKey(icaoType))
            {
                var fallbackTypeList = commonData.AircraftTypes.FallbackTypesByIcao[icaoType].Split(',').Select(s => s.Trim()).ToList();
                bool found = false;
                if (isCargo)
                {
                    // Collects the blank-airline lists of every fallback type into one pool before
                    // the author walk.
                    tempLiveries = liveryByIcaoTypeWithBlanksForCargo.Where(kv => fallbackTypeList.Contains(kv.Key)).SelectMany(kv => kv.Value).ToList();
                    found = tempLiveries.Count > 0;
                }
                else
                {
                    tempLiveries = liveryByIcaoTypeWithBlanks.Where(kv => fallbackTypeList.Contains(kv.Key)).SelectMany(kv => kv.Value).ToList();
                    found = tempLiveries.Count > 0;
                }

                if (found)
                {
                    // The blank pools of the fallback types are combined, so this keeps only
                    // liveries whose type is on the fallback list.
                    var filteredLiveries = tempLiveries.FindAll(aLivery => fallbackTypeList.Contains(aLivery.icaoType));
                    if (filteredLiveries != null && filteredLiveries.Count > 0)
                    {
                        foreach (var priorityAuthor in ModelOrdering)
                        {
                            var priorityFiltered = filteredLiveries.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();
                            if (priorityFiltered.Count > 0)
                            {
                                int index = GetThreadSafeRandomInt(0, priorityFiltered.Count);
                                return priorityFiltered[index];
                            }
                        }
                    }
                }
            }

            // No models matched
            return null;
        }

        // Builds an MSFS 2024 livery for the requested type, then for each of its fallback types.
        public Livery MatchLiveries2024Fallback(string icaoAirline, string icaoType, string registration, string iataFlight, bool isCargo, CommonData commonData)
        {
            // 1) Exact requested-type match
            Livery result = TryBuildLivery2024(icaoAirline, icaoType, registration, commonData, icaoType);
            if (result != null) return result;

            // 2) Walk manual fallbacks
            if (commonData.AircraftTypes?.FallbackTypesByIcao != null &&
                commonData.AircraftTypes.FallbackTypesByIcao.TryGetValue(icaoType, out string fallbackCsv) &&
                !string.IsNullOrEmpty(fallbackCsv))
            {
                // Entries are trimmed and upper-cased. Empty entries are skipped, and so is any
                // entry equal to the requested type, since step one already tried it.
                foreach (string fb in fallbackCsv.Split(','))
                {
                    string cleanFb = fb.Trim().ToUpper();
                    if (string.IsNullOrEmpty(cleanFb) || cleanFb == icaoType.ToUpper()) continue;
                    result = TryBuildLivery2024(icaoAirline, icaoType, registration, commonData, cleanFb);
                    if (result != null) return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks one MSFS 2024 livery record whose type equals lookupType, choosing at random when
        /// there are several, and wraps it as an MS24 Livery. MS24 is not in the default
        /// ModelOrdering, so these liveries are only returned through this path.
        /// </summary>
        private Livery TryBuildLivery2024(string icaoAirline, string requestedIcaoType, string registration, CommonData commonData, string lookupType)
        {
            List<AircraftLiveries2024.AircraftLiveries2024Data> candidates = commonData.AircraftLiveries2024.AircraftLiveries2024List
                .Where(aLivery => aLivery.icaoType == lookupType).ToList();
            if (candidates.Count == 0) return null;
            int index = candidates.Count == 1 ? 0 : GetThreadSafeRandomInt(0, candidates.Count);
            var data = candidates[index];
            // The livery's airline and parking airline are both the flight's operator and its
            // registration is the caller's, not values from the record.
            return new Livery
            {
                icaoType = requestedIcaoType,
                modelAuthor = ModelAuthor.MS24,
                registration = registration,
                airline = icaoAirline,
                parkingAirline = icaoAirline,
                title = data.modelTitle,
                livery2024 = data.livery,
                staticPitch = (float)data.pitch,
                staticCG = (float)data.cg,
                parkingX = (float)data.gearXPos,
                isCargo = data.cargo,
                taxiUsesLandingLight = data.taxiUsesLandingLight
            };
        }

        /// <summary>
        /// Returns the debug model folder in the editor without SimConnect. Otherwise it reads
        /// UserCfg.opt, checking the store install location before the standard one, and returns ""
        /// when neither file exists.
        /// </summary>
        string FindCommunity(bool simconnectEnabled, bool isMSFS2024)
        {
            if (Application.isEditor && !simconnectEnabled)
                return Constants.trafficDebugModelsPath;

            var msfsPath = isMSFS2024
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft Flight Simulator 2024\\UserCfg.opt"
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft Flight Simulator\\UserCfg.opt";
            var msfsStorePath = isMSFS2024
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt"
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt";
            string pathToCheck;

            if (File.Exists(msfsStorePath))
                pathToCheck = msfsStorePath;
            else if (File.Exists(msfsPath))
                pathToCheck = msfsPath;
            else
                return "";

            string text = File.ReadAllText(pathToCheck);
            // Captures the quoted value after InstalledPackagesPath. For a line reading
            // InstalledPackagesPath "D:\Sim", the result is "D:\Sim\community\".
            Match match = Regex.Match(text, "InstalledPackagesPath\\s+\"([^\"]*)\"");
            if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
            {
                return System.IO.Path.Combine(match.Groups[1].Value, "community\\");
            }

            // Fallback when the config has no usable InstalledPackagesPath entry; GetFiles then
            // scans the top level of that drive.
            return "c:\\";
        }

        void GetFiles(string dir, bool simconnectEnabled, CommonData commonData)
        {
            // The per-author include switches only apply in the editor without SimConnect and when
            // debug data is assigned; otherwise every recognized package family is included.
            bool useDebugCategoryFilter = Application.isEditor && !simconnectEnabled && commonData && commonData.DebugData;
            bool includeFSL = !useDebugCategoryFilter || commonData.DebugData.DebugIncludeFSLTL;
            bool includeAIG = !useDebugCategoryFilter || commonData.DebugData.DebugIncludeAIG;
            bool includeJF = !useDebugCategoryFilter || commonData.DebugData.DebugIncludeJustFlight;

            try
            {
                // Only direct children of the community folder are tested, by lower-case substring
                // of their path; each matching package is then searched recursively for
                // aircraft.cfg files.
                foreach (string subDir in Directory.GetDirectories(dir))
                {
                    string lowerSubDir = subDir.ToLower();
                    bool isFSL = lowerSubDir.Contains("fsltl-traffic-base");
                    bool isJF = lowerSubDir.Contains("justflight-aircraft-traffic-fleet")
                        || lowerSubDir.Contains("justflight-fstraffic");
                    bool isAIG = lowerSubDir.Contains("aig-aitraffic-oci");
                    bool isGA = lowerSubDir.Contains("gamod1-models");
                    if (isFSL || isJF || isAIG || isGA)
                    {
                        // Folders recognized as GA packages have no debug switch, so they are
                        // always included.
                        if ((!isFSL || includeFSL)
                            && (!isAIG || includeAIG)
                            && (!isJF || includeJF))
                        {
                            var files = Directory.GetFiles(subDir, "aircraft.cfg", SearchOption.AllDirectories);
                            if (files.Length != 0)
                                foreach (var file in files)
                                    aircraftFiles.Add(file);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // One exception ends the whole scan, but paths already added stay in aircraftFiles
                // and are still parsed.
                Console.WriteLine("Broken folder link, file permission error or other traffic file error: " + dir + " - " + e.Message);
            }

        }

        void GenerateModels(CommonData commondata, bool simconnectEnabled)
        {
            // These four values are reset for every file, so a file without flight_model.cfg, or
            // without a given key, contributes zero rather than the previous file's value.
            float fuselageClickPointCorrection = 0;
            float referenceSimPosition = 0;
            float staticPitch = 0;
            float staticCG = 0;

            foreach (var file in aircraftFiles)
            {
                fuselageClickPointCorrection = 0;
                referenceSimPosition = 0;
                staticPitch = 0;
                staticCG = 0;
                // Only a flight_model.cfg in the same folder as the aircraft.cfg is read; the
                // first one found is used.
                var flightmodelfiles = Directory.GetFiles(Path.GetDirectoryName(file), "flight_model.cfg", SearchOption.TopDirectoryOnly);
                if (flightmodelfiles.Length != 0)
                {
                    string flightModelData = File.ReadAllText(flightmodelfiles.First());

                    // Regex to find the first point.0 line after the [CONTACT_POINTS] header
                    string pattern = @"\[CONTACT_POINTS\](?:\s|.)*?(point\.0\s*=\s*.*)";

                    // Match the pattern against the CFG file content
                    Match match = Regex.Match(flightModelData, pattern, RegexOptions.IgnoreCase);

                    // Check if a match was found
                    if (match.Success)
                    {
                        // Extract the captured content from the match
                        string[] points = match.Groups[1].Value.Split(",");

                        // The second comma field of point.0 is taken as the gear offset. For
                        // "point.0 = 1, -12.5, 0, -6" this gives -12.5; float.Parse accepts the
                        // leading space.
                        if (points.Length > 1)
                            fuselageClickPointCorrection = float.Parse(points[1], CultureInfo.InvariantCulture);
                    }

                    string referenceDatumPattern = "reference_datum_position\\s*=\\s*(-?\\d+(\\.\\d+)?)";
                    Match datumMatch = Regex.Match(flightModelData, referenceDatumPattern, RegexOptions.IgnoreCase);
                    if (datumMatch.Success)
                    {
                        referenceSimPosition = float.Parse(datumMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    }

                    string staticPitchPattern = "static_pitch\\s*=\\s*(-?\\d+(\\.\\d+)?)";
                    Match staticPitchMatch = Regex.Match(flightModelData, staticPitchPattern, RegexOptions.IgnoreCase);
                    if (staticPitchMatch.Success)
                    {
                        string valueStr = staticPitchMatch.Groups[1].Value;
                        // The sign is flipped on read, so static_pitch = 2.5 is stored as -2.5.
                        staticPitch = -1f * float.Parse(valueStr, CultureInfo.InvariantCulture);
                    }

                    string staticCGPattern = "static_cg_height\\s*=\\s*(-?\\d+(\\.\\d+)?)";
                    Match staticCGMatch = Regex.Match(flightModelData, staticCGPattern, RegexOptions.IgnoreCase);
                    if (staticCGMatch.Success)
                    {
                        staticCG = float.Parse(staticCGMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    }

                }

                var fltsimData = File.ReadAllText(file);
                // Authorship is inferred from substrings of the file path, with FSLTL as the
                // default.
                ModelAuthor modelAuthor = ModelAuthor.FSLTL;
                // Checks run in this order, so a path containing both "aig-aitraffic-oci" and "justflight" ends
                // up as JF, and one with "gamod" ends up as GAMOD. Any path matching none of them
                // counts as FSLTL.
                if (file.ToLower().Contains("aig-aitraffic-oci"))
                    modelAuthor = ModelAuthor.AIG;
                if (file.ToLower().Contains("justflight"))
                    modelAuthor = ModelAuthor.JF;
                if (file.ToLower().Contains("gamod"))
                    modelAuthor = ModelAuthor.GAMOD;

                // Every livery in the file gets the same gear, datum, pitch and CG values read
                // above.
                List<Livery> tempLiveries = ExtractFltsimSections(fltsimData, modelAuthor, fuselageClickPointCorrection, referenceSimPosition, staticPitch, staticCG, commondata);

                aircraftModels.AddRange(tempLiveries);
            }
            // BravoATG liveries exist only for MSFS 2024; on other sims the status goes straight
            // to NotAvailable and is never probed.
            bool simIs2024 = commondata?.PlayerData?.simIs2024 ?? false;
            bool useDebugCategoryFilter = Application.isEditor && !simconnectEnabled && commondata && commondata.DebugData;
            if (!simIs2024)
            {
                BravoATGStatus = BravoATGProbeStatus.NotAvailable;
            }
            else if (useDebugCategoryFilter)
            {
                // In the editor without SimConnect, the debug switch replaces the probe: the
                // liveries load at once and the status is set directly.
                if (commondata.DebugData.DebugIncludeBravoATG)
                {
                    LoadBravoATGModels(commondata);
                    BravoATGStatus = BravoATGProbeStatus.Available;
                }
                else
                {
                    BravoATGStatus = BravoATGProbeStatus.NotAvailable;
                }
            }
            else
            {
                // Decided later by the SimConnect probe.
                BravoATGStatus = BravoATGProbeStatus.NotProbed;
            }

            // Builds all tables from the installed-package liveries, plus any BravoATG liveries
            // loaded by the debug path just above.
            RebuildLookupDictionaries();

            // Start the livery enumeration probe; BravoATG liveries are added once it finds them.
            if (simIs2024 && !useDebugCategoryFilter && simconnectEnabled
                && BravoATGStatus == BravoATGProbeStatus.NotProbed)
            {
                // The probe finishes later over several frames; until it does, matching runs
                // without BravoATG liveries.
                StartCoroutine(ProbeBravoATG(commondata));
            }
        }

        // Rebuilds the lookup tables from aircraftModels.
        void RebuildLookupDictionaries()
        {
            // Every table is replaced by a new dictionary here rather than edited, so this can be
            // called again after aircraftModels grows, as the BravoATG probe does.
            aircraftModelsWithBlanks = aircraftModels.FindAll(a => AirlineBlanks.Contains(a.airline));

            // Grouped by normalized registration so lookups with MatchLiveries' own normalized
            // registration hit the same key whatever the raw spelling.
            liveryByRegistration = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.registration))
                .GroupBy(l => StringUtilities.NormalizeRegistration(l.registration))
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByIcaoAirline = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.airline) && !l.isCargo)
                .GroupBy(l => l.airline)
                .ToDictionary(g => g.Key, g => g.ToList());

            // A model equal to its airline string is left out, as is any model shorter than three
            // characters. A BravoATG model such as "ABC_ATG" is keyed "ABC", so the airline lookup
            // in SelectLiveryByAuthorPriority finds it.
            liveryByModel = aircraftModels
                .Where(l => l.model != l.airline && !string.IsNullOrEmpty(l.model) && l.model.Length >= 3 && !l.isCargo)
                .GroupBy(l => l.model.Length >= 4 && l.model[3] == 'X' ? l.model.Substring(0,4) : l.model.Substring(0,3))
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByIcaoTypeWithBlanks = aircraftModelsWithBlanks
                .Where(l => !string.IsNullOrEmpty(l.icaoType) && !l.isCargo)
                .GroupBy(l => l.icaoType)
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByIcaoAirlineForCargo = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.airline) && l.isCargo)
                .GroupBy(l => l.airline)
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByModelForCargo = aircraftModels
                .Where(l => l.model != l.airline && !string.IsNullOrEmpty(l.model) && l.model.Length >= 3 && l.isCargo)
                .GroupBy(l => l.model.Length >= 4 && l.model[3] == 'X' ? l.model.Substring(0,4) : l.model.Substring(0,3))
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByIcaoTypeWithBlanksForCargo = aircraftModelsWithBlanks
                .Where(l => !string.IsNullOrEmpty(l.icaoType) && l.isCargo)
                .GroupBy(l => l.icaoType)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        // Enumerates the installed liveries (waiting up to 15s) and looks for names only
        // BravoATG ships. No livery data, no SimConnect and no match all end in NotAvailable.
        System.Collections.IEnumerator ProbeBravoATG(CommonData commonData)
        {
            // Set at once so callers can tell a check is running; every exit below sets a final
            // status.
            BravoATGStatus = BravoATGProbeStatus.Probing;

            var livery2024Entries = commonData?.AircraftLiveries2024BravoATG?.AircraftLiveries2024BravoATGList;
            if (livery2024Entries == null || livery2024Entries.Count == 0)
            {
                BravoATGStatus = BravoATGProbeStatus.NotAvailable;
                EventLogger.Log("[BravoATG] No Bravo livery data — skipping detection, BravoATG marked unavailable", true);
                yield break;
            }

            if (Singleton<ServerCommunicator>.main == null || !Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
            {
                BravoATGStatus = BravoATGProbeStatus.NotAvailable;
                EventLogger.Log("[BravoATG] SimConnect not connected — cannot enumerate liveries, marking unavailable", true);
                yield break;
            }

            var wrapper = Singleton<ServerCommunicator>.main.simConnectBindingWrapper;
            // Starts an asynchronous enumeration inside the SimConnect wrapper; the loop below
            // polls it every quarter second.
            wrapper.EnumerateSimObjectsAndLiveries(1000);

            // Uses real time so a paused or time-scaled game does not stretch the 15 second limit.
            float deadline = Time.realtimeSinceStartup + 15f;
            while (!wrapper.IsEnumerationComplete())
            {
                if (Time.realtimeSinceStartup > deadline)
                {
                    EventLogger.Log($"[BravoATG] Livery enumeration didn't complete within 15s (got {wrapper.GetInstalledLiveryCount()} so far) — proceeding with partial list", true);
                    // After a timeout the check still runs against the partial list; a title not
                    // yet enumerated counts as absent.
                    break;
                }
                yield return new WaitForSeconds(0.25f);
            }
            // Livery names that only BravoATG ships; finding any of them means it is installed.
            string[] candidateLiveryTitlesToProbe = {
                "a320_neo_airarabia",
                "erj135_skywest_united",
                "dhc8_400_jazzair",
                "atr72_600_azul"
            };
            int presentCount = 0;
            for (int i = 0; i < candidateLiveryTitlesToProbe.Length; i++)
            {
                if (wrapper.IsLiveryPresent(candidateLiveryTitlesToProbe[i])) presentCount++;
            }
            // A single present title is enough. The liveries are then appended to aircraftModels
            // and every table is rebuilt so matching can pick them.
            if (presentCount > 0)
            {
                BravoATGStatus = BravoATGProbeStatus.Available;
                LoadBravoATGModels(commonData);
                RebuildLookupDictionaries();
                int bravoCount = aircraftModels.Count(m => m.modelAuthor == ModelAuthor.BravoATG);
                EventLogger.Log($"[BravoATG] {bravoCount} BravoATG livery rows now active in matcher", true);
            }
            else
            {
                BravoATGStatus = BravoATGProbeStatus.NotAvailable;
                EventLogger.Log($"[BravoATG] Not detected (0/{candidateLiveryTitlesToProbe.Length} Bravo-exclusive livery names found in {wrapper.GetInstalledLiveryCount()} installed) — BravoATG excluded from matching", false);
            }
        }

        /// <summary>
        /// Starts a coroutine that enumerates installed liveries through SimConnect and writes the
        /// list to a text file in the persistent data folder.
        /// </summary>
        public void DumpInstalledLiveriesDebug()
        {
            StartCoroutine(DumpInstalledLiveriesRoutine());
        }

        System.Collections.IEnumerator DumpInstalledLiveriesRoutine()
        {
            // Exits without writing anything when SimConnect is not connected.
            if (Singleton<ServerCommunicator>.main == null || !Singleton<ServerCommunicator>.main.isInitializedDirectSimmconnect)
            {
                yield break;
            }

            var wrapper = Singleton<ServerCommunicator>.main.simConnectBindingWrapper;
            wrapper.EnumerateSimObjectsAndLiveries(1000);

            // Same 15 second wait as the probe; after a timeout, whatever was enumerated so far is
            // written.
            float deadline = Time.realtimeSinceStartup + 15f;
            while (!wrapper.IsEnumerationComplete())
            {
                if (Time.realtimeSinceStartup > deadline)
                {
                    break;
                }
                yield return new WaitForSeconds(0.25f);
            }

            string dumpPath = Path.Combine(Application.persistentDataPath, "taltarex_installed_liveries.txt");
            wrapper.DumpInstalledLiveries(dumpPath);
        }

        /// <summary>
        /// Adds one Livery per complete BravoATG record, plus at most one alias per record under a
        /// subsidiary brand's ICAO. Callers must rebuild the lookup tables afterwards.
        /// </summary>
        void LoadBravoATGModels(CommonData commondata)
        {
            if (commondata?.AircraftLiveries2024BravoATG == null)
                return;

            var bravoEntries = commondata.AircraftLiveries2024BravoATG.AircraftLiveries2024BravoATGList;
            if (bravoEntries == null || bravoEntries.Count == 0)
                return;

            // Liveries painted for a subsidiary brand get an extra alias entry
            // under the subsidiary's ICAO, resolved through the operator data.
            var operators = commondata.AirlineOperators?.OperatorData;

            int addedParent = 0;
            int addedSubsidiaryAliases = 0;
            foreach (var bravoAircraft in bravoEntries)
            {
                // Records missing type, airline, livery name or model title are skipped and not
                // counted.
                if (string.IsNullOrEmpty(bravoAircraft.icaoType)
                    || string.IsNullOrEmpty(bravoAircraft.icaoAirline)
                    || string.IsNullOrEmpty(bravoAircraft.livery)
                    || string.IsNullOrEmpty(bravoAircraft.modelTitle))
                    continue;

                Livery newLivery = new Livery
                {
                    modelAuthor = ModelAuthor.BravoATG,
                    title = bravoAircraft.modelTitle,
                    airline = bravoAircraft.icaoAirline,
                    model = $"{bravoAircraft.icaoAirline}_ATG",
                    parking = bravoAircraft.cargo ? "CARGO" : "GATE,RAMP",
                    parkingAirline = bravoAircraft.icaoAirline,
                    registration = "",
                    icaoType = bravoAircraft.icaoType,
                    parkingX = (float)bravoAircraft.gearXPos,
                    staticPitch = (float)bravoAircraft.pitch,
                    staticCG = (float)bravoAircraft.cg,
                    isCargo = bravoAircraft.cargo,
                    livery2024 = bravoAircraft.livery,
                    taxiUsesLandingLight = bravoAircraft.taxiUsesLandingLight
                };

                aircraftModels.Add(newLivery);
                addedParent++;

                // Subsidiary-paint aliases: only when the parent carrier is a
                // row in the operator data (otherwise we have no way to resolve
                // the brand suffix → IATA → carrier ICAO).
                if (operators == null || operators.Count == 0) continue;
                string parentIcao = bravoAircraft.icaoAirline;
                bool parentKnown = false;
                for (int p = 0; p < operators.Count; p++)
                {
                    if (string.Equals(operators[p].operatorIcao, parentIcao, StringComparison.OrdinalIgnoreCase))
                    {
                        parentKnown = true;
                        break;
                    }
                }
                if (!parentKnown) continue;

                string liveryLower = bravoAircraft.livery.ToLowerInvariant();
                // Suffixes are tried in table order and only the first matching one is used: the
                // loop breaks both after adding an alias and when the brand cannot be resolved.
                foreach (var (suffix, paintIata) in s_bravoPaintBrandSuffixes)
                {
                    if (!liveryLower.EndsWith(suffix, StringComparison.Ordinal)) continue;

                    // Resolve IATA → carrier ICAO from the operator row of this parent
                    // whose airline IATA equals the brand's IATA.
                    string subsidiaryIcao = null;
                    // Example: parent "AAA" with a livery ending in a suffix mapped to IATA "BB".
                    // A row with operatorIcao "AAA" and airlineIata "BB" whose airlineIcao is
                    // "CCC" produces an alias with airline "CCC" and model "CCC_ATG".
                    for (int s = 0; s < operators.Count; s++)
                    {
                        if (string.Equals(operators[s].operatorIcao, parentIcao, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(operators[s].airlineIata, paintIata, StringComparison.OrdinalIgnoreCase))
                        {
                            subsidiaryIcao = operators[s].airlineIcao;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(subsidiaryIcao) || string.Equals(subsidiaryIcao, parentIcao, StringComparison.OrdinalIgnoreCase))
                        break; // unknown subsidiary or paint matches its own carrier — nothing to alias

                    // Same livery data as the parent; only airline, model and parking airline use
                    // the subsidiary ICAO.
                    Livery aliasLivery = new Livery
                    {
                        modelAuthor = ModelAuthor.BravoATG,
                        title = bravoAircraft.modelTitle,
                        airline = subsidiaryIcao,
                        model = $"{subsidiaryIcao}_ATG",
                        parking = bravoAircraft.cargo ? "CARGO" : "GATE,RAMP",
                        parkingAirline = subsidiaryIcao,
                        registration = "",
                        icaoType = bravoAircraft.icaoType,
                        parkingX = (float)bravoAircraft.gearXPos,
                        staticPitch = (float)bravoAircraft.pitch,
                        staticCG = (float)bravoAircraft.cg,
                        isCargo = bravoAircraft.cargo,
                        livery2024 = bravoAircraft.livery,
                        taxiUsesLandingLight = bravoAircraft.taxiUsesLandingLight
                    };
                    aircraftModels.Add(aliasLivery);
                    addedSubsidiaryAliases++;
                    break;
                }
            }

            EventLogger.Log($"[BravoATG] Loaded {addedParent} airline liveries into aircraftModels (+{addedSubsidiaryAliases} painted-brand aliases for codeshare operators)", false);
        }

        /// <summary>
        /// Returns every usable livery in one aircraft.cfg. Without an icao_type_designator the
        /// list is empty, since the type is needed for all matching.
        /// </summary>
        List<Livery> ExtractFltsimSections(string data, ModelAuthor modelAuthor, float gearXPosition, float referencePosition, float staticPitch, float staticCG, CommonData commonData)
        {
            List<Livery> liveries = new List<Livery>();

            // ICAO type designator of the aircraft
            var generalMatch = new Regex(@"icao_type_designator\s*=\s*(?:""(.*?)""|(\S+))", RegexOptions.IgnoreCase).Match(data);

            // find all the fltsim sections
            var sectionRegex = new Regex(@"(?s)\[fltsim\.\d+\](.*?)(?=\[fltsim\.|\z)",RegexOptions.IgnoreCase | RegexOptions.Singleline);

            string parentModelType;
            if (generalMatch.Success)
            {
                // The designator may be quoted or bare; the first group holds a quoted value and
                // the second a bare one.
                parentModelType = generalMatch.Groups[1].Success ? generalMatch.Groups[1].Value : generalMatch.Groups[2].Value;
            }
            else
            {
                return liveries;
            }

            var matches = sectionRegex.Matches(data);

            if (matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    // Group 1 is the section body without its header; a null result means parsing
                    // threw and was logged.
                    Livery tempLivery = ExtractModelData(match.Groups[1].Value, parentModelType);
                    
                    if (tempLivery != null)
                    {
                        tempLivery.modelAuthor = modelAuthor;
                        // The parking offset adds the contact-point offset to the reference datum;
                        // -12.5 and 3.0 give -9.5.
                        tempLivery.parkingX = gearXPosition + referencePosition;
                        tempLivery.staticCG = staticCG;
                        tempLivery.staticPitch = staticPitch;

                        // JF now includes livery-specific regs, just clear them for compatibility
                        if (modelAuthor == ModelAuthor.JF)
                        {
                            tempLivery.registration = "";
                        }

                        // Sections with no title, or with "-STUB" in the title, are dropped;
                        // nothing from them is added.
                        if (!String.IsNullOrEmpty(tempLivery.title) && !tempLivery.title.Contains("-STUB"))
                        {
                            liveries.Add(tempLivery);

                            // Registration copies are made only when AIG is the top-priority
                            // author. Each mapped registration other than the livery's own adds a
                            // new Livery built from this one with that registration, so the tail
                            // lookup can find it.
                            if (modelAuthor == ModelAuthor.AIG && ModelOrdering[0] == ModelAuthor.AIG)
                                // Create regs for AIG liveries based on a good AIG reg mapper
                                commonData.AigRegistrationMapping.GetRegsFromAIGLivery(tempLivery.title).ForEach(reg => {
                                if (tempLivery.registration == reg) return;
                                    Livery mappedRegLivery = new Livery(tempLivery);
                                    mappedRegLivery.registration = reg;
                                    liveries.Add(mappedRegLivery);
                                });
                        }
                    }
                                        
                }
            }
            else
            {
                // Fallback for files with no section the first regex matches: the first [fltsim.N]
                // header plus text up to the next '['. Here the whole match, header included, is
                // passed on.
                var mainSection = new Regex(@"(\[fltsim\.\d+\][^\[]*)",RegexOptions.IgnoreCase | RegexOptions.Singleline).Match(data);

                // Groups[0] is the empty string when nothing matched, so parsing still runs on
                // empty input.
                string sectionMatch = mainSection.Groups[0].Value;
                Livery tempLivery = ExtractModelData(sectionMatch, parentModelType);
                if (tempLivery != null)
                {
                    tempLivery.modelAuthor = modelAuthor;

                    tempLivery.parkingX = gearXPosition + referencePosition;
                    tempLivery.staticCG = staticCG;
                    tempLivery.staticPitch = staticPitch;

                    // JF now includes livery-specific regs, just clear them for compatibility
                    if (modelAuthor == ModelAuthor.JF)
                    {
                        tempLivery.registration = "";
                    }

                    if (!String.IsNullOrEmpty(tempLivery.title) && !tempLivery.title.Contains("-STUB"))
                    {
                        liveries.Add(tempLivery);

                        if (modelAuthor == ModelAuthor.AIG && ModelOrdering[0] == ModelAuthor.AIG)
                        {
                            // Create regs for AIG liveries based on a good AIG reg mapper
                            commonData.AigRegistrationMapping.GetRegsFromAIGLivery(tempLivery.title).ForEach(reg => {
                            if (tempLivery.registration == reg) return;
                                Livery mappedRegLivery = new Livery(tempLivery);
                                mappedRegLivery.registration = reg;
                                liveries.Add(mappedRegLivery);
                            });
                        }
                    }

                }

            }

            return liveries;
        }

        /// <summary>
        /// Reads title, icao_airline, model, atc_parking_types, atc_parking_codes and atc_id from
        /// one section. Any exception is logged and gives null, which callers skip.
        /// </summary>
        static Livery ExtractModelData(string data, string icaoType)
        {
            try
            {
                Livery tempModel = new Livery();
                tempModel.icaoType = icaoType;

                // Quotes are removed first so quoted and bare values parse the same way.
                data = data.Replace("\"", "");
                // With ExplicitCapture the unnamed whitespace groups do not capture, so each named
                // value group is Groups[1]. The value ends at ';' or a line break, which drops
                // trailing comments: title = Example ; note yields "Example".
                Match titleMatch = new Regex(@"title(\s*?)=(\s*?)(?<title>[^;\r\n]*)", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase).Match(data);
                Match operatorMatch = new Regex(@"icao_airline(\s*?)=(\s*?)(?<airline>[^;\r\n]*)", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase).Match(data);
                Match modelMatch = new Regex(@"model(\s*?)=(\s*?)(?<model>[^;\r\n]*)", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase).Match(data);
                Match lightMatch = new Regex(@"atc_parking_types(\s*?)=(\s*?)(?<parking>[^;\r\n]*)", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase).Match(data);
                Match lightCodeMatch = new Regex(@"atc_parking_codes(\s*?)=(\s*?)(?<parkingAirline>[^;\r\n]*)", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase).Match(data);
                Match registrationMatch = new Regex(@"atc_id(\s*?)=(\s*?)(?<reg>[^;\r\n]*)", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase).Match(data);

                if (titleMatch.Success)
                {
                    tempModel.title = titleMatch.Groups[1].Value.Trim();
                }
                if (operatorMatch.Success)
                {
                    tempModel.airline = operatorMatch.Groups[1].Value.Trim();
                }
                if (modelMatch.Success)
                {
                    tempModel.model = modelMatch.Groups[1].Value.Trim();
                }
                if (lightMatch.Success)
                {
                    tempModel.parking = lightMatch.Groups[1].Value.Trim();
                }
                if (lightCodeMatch.Success)
                {
                    tempModel.parkingAirline = lightCodeMatch.Groups[1].Value.Trim();
                }
                if (registrationMatch.Success) {
                    tempModel.registration = registrationMatch.Groups[1].Value.Trim();
                }

                // Cargo status comes only from the parking types: any value containing CARGO, in
                // any case, marks the livery as cargo.
                tempModel.isCargo = tempModel.parking.ToUpper().Contains("CARGO");

                return tempModel;
            }
            catch
            {
                EventLogger.Log("[Traffic] Error extracting traffic model data for " + icaoType + " - check model install", true);
                return null;
            }
        }

    }

}
