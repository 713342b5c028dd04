/*
 * Holds registration-to-livery pairs in a Unity asset, fills them from a JSON file in
 * LoadOperatorDB, and answers lookups by registration or by livery. Registration lookups use a
 * dictionary keyed by normalized registration, which EnsureLookup builds lazily on the first
 * query. Loading and clearing set that dictionary back to null, so the next query rebuilds it from
 * the current list. Livery lookups scan the list directly.
 */
namespace ATC
{
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using UnityEngine;

    [System.Serializable]
    public class AigRegistrationMappingRaw
    {
        public string registration { get; set; }
        public string livery_name { get; set; }
    }

    [CreateAssetMenu(menuName = "TorriLio/Aig Registration Mapping")]
    public class AigRegMapping : ScriptableObject
    {
        [System.Serializable]
        public struct AigRegistrationMapping
        {
            public string registration;
            public string liveryName;
        }

        [field: SerializeField]
        public List<AigRegistrationMapping> AigRegistrationMappingData { get; private set; } = new List<AigRegistrationMapping>();

        /// <summary>
        /// Null means not built yet or out of date; any code that changes the list must reset it,
        /// as LoadOperatorDB and ClearAIGMappingData do.
        /// </summary>
        private Dictionary<string, string> liveryByNormReg = null;

        private void EnsureLookup()
        {
            if (liveryByNormReg != null)
            {
                return;
            }

            // Built at most once until reset, sized to the list so it does not grow while filling.
            liveryByNormReg = new Dictionary<string, string>(AigRegistrationMappingData.Count);
            foreach (var m in AigRegistrationMappingData)
            {
                string norm = StringUtilities.NormalizeRegistration(m.registration);
                if (!string.IsNullOrEmpty(norm))
                {
                    // Empty normalized registrations are skipped, and for a duplicate registration
                    // the later entry in the list wins.
                    liveryByNormReg[norm] = m.liveryName;
                }
            }
        }

        private void LoadOperatorDB()
        {
            AigRegistrationMappingData.Clear();
            liveryByNormReg = null;

            string jsonString = System.IO.File.ReadAllText(Constants.rawAigMappingsPath);
            List<AigRegistrationMappingRaw> operatorListJson = JsonConvert.DeserializeObject<List<AigRegistrationMappingRaw>>(jsonString);

            foreach (var data in operatorListJson)
            {
                AigRegistrationMapping aigRegistrationMapping = new AigRegistrationMapping();
                // Registrations are stored already normalized, so GetRegsFromAIGLivery returns the
                // normalized form rather than the file's text.
                aigRegistrationMapping.registration = StringUtilities.NormalizeRegistration(data.registration);
                aigRegistrationMapping.liveryName = data.livery_name;
                AigRegistrationMappingData.Add(aigRegistrationMapping);
            }
        }

        private void ClearAIGMappingData()
        {
            AigRegistrationMappingData.Clear();
            liveryByNormReg = null;
        }

        public string GetLiveryFromAIGRegistration(string registration)
        {
            EnsureLookup();

            string norm = StringUtilities.NormalizeRegistration(registration);
            // Returns null when no entry has a matching normalized registration.
            return liveryByNormReg.TryGetValue(norm, out var livery) ? livery : null;
        }

        public List<string> GetRegsFromAIGLivery(string livery)
        {
            // Livery names are compared exactly, so case counts. Every matching registration is
            // returned in list order, and the result is an empty list when none match.
            return AigRegistrationMappingData
                .FindAll(x => x.liveryName == livery)
                .Select(x => x.registration)
                .ToList();
        }
    }
}
