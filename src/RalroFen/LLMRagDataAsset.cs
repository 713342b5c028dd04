/*
 * A designer-edited asset holding example pilot and ATC exchanges, prompt text per topic and a
 * weight per topic. Lookups return a topic's configured weight or a default weight. A stored
 * checksum of the content lets callers tell whether the data changed since it was last consumed:
 * IsDirty compares against the stored value, and ConsumeAndClearIsDirty stores the current one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RalroFen
{
    [CreateAssetMenu(menuName = "TorriLio/LLM Rag Data Asset")]
    public class LLMRagDataAsset : ScriptableObject
    {
        /// <summary>
        /// Serialized but hidden in the inspector, so the last consumed checksum persists with the
        /// asset.
        /// </summary>
        [HideInInspector] [SerializeField] private int cachedChecksum;
        const float defaultWeight = 0.4f;

        [System.Serializable]
        public class LLMRagTopic
        {
            public RagTopic topic;
            [Multiline(2)]
            public string prompt;

            public enum RagTopic
            {
                Time,
                Movement,
                Squawk,
                Route,
                Weather,
                AirportDensityData,
                FlightPlan,
                Clearances,
                TaxiInformation,
                Frequency,
            }
        }

        [System.Serializable]
        public class LLMRagScenario
        {
            [Multiline(2)]
            public string pilotPrompt;
            [Multiline(2)]
            public string atcPrompt;
        }

        [System.Serializable]
        public class LLMWeightPerTopic
        {
            public LLMRagTopic.RagTopic topic;
            [Range(0f, 1f)]
            public float weight;
        }

        public ReadOnlyCollection<LLMRagScenario> RagScenarios => ragScenarios.AsReadOnly();
        public ReadOnlyCollection<LLMWeightPerTopic> WeightPerTopic => weightPerTopic.AsReadOnly();
        public ReadOnlyCollection<LLMRagTopic> RagTopicPrompts => ragTopicsPrompts.AsReadOnly();

        [SerializeField] private List<LLMRagScenario> ragScenarios = new();
        [SerializeField] private List<LLMWeightPerTopic> weightPerTopic = new();
        [SerializeField] private List<LLMRagTopic> ragTopicsPrompts = new();


        /// <summary>
        /// Returns the first entry for the topic; topics without an entry get 0.4.
        /// </summary>
        public float ReturnWeightForTopic(LLMRagTopic.RagTopic topic)
        {
            LLMWeightPerTopic weight = weightPerTopic.Find(w => w.topic == topic);
            if (weight != null)
            {
                return weight.weight;
            }
            return defaultWeight;
        }


        public bool IsDirty()
        {
            return ReturnChecksum() != cachedChecksum;
        }

        /// <summary>
        /// Call after processing the changed data, so IsDirty reports false until the content
        /// changes again.
        /// </summary>
        public void ConsumeAndClearIsDirty()
        {
            cachedChecksum = ReturnChecksum();
        }

        /// <summary>
        /// Sums every scenario and topic prompt length, plus each weight times 100 rounded. For
        /// example, prompts of 10 and 20 characters with one weight of 0.4 give 10 + 20 + 40 = 70.
        /// Only that sum is compared, so an edit that leaves the total unchanged keeps IsDirty
        /// false.
        /// </summary>
        private int ReturnChecksum()
        {
            int charCount = 0;
            ragScenarios.ForEach(scenario =>
            {
                charCount += scenario.pilotPrompt.Length;
                charCount += scenario.atcPrompt.Length;
            });
            ragTopicsPrompts.ForEach(topic =>
            {
                charCount += topic.prompt.Length;
            });
            weightPerTopic.ForEach(weight =>
            {
                charCount += Mathf.RoundToInt(weight.weight * 100f);
            });
            
            
            return charCount;
        }

        /// <summary>
        /// OrderBy sorts by the enum's declared order and is stable, so prompts for the same topic
        /// keep their relative order.
        /// </summary>
        private void SortByTopics()
        {
            ragTopicsPrompts = ragTopicsPrompts.OrderBy(topic => topic.topic).ToList();
        }
    }
}
