/*
 * A designer-editable asset that holds a default controller personality, a debug personality and a
 * pool of personalities. Each personality is a title plus prompt text, with separate text for busy
 * and quiet radio conditions. A random pick from the pool supplies a controller's personality.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RalroFen
{
    [CreateAssetMenu(menuName = "TorriLio/LLM Controller Personality Prompts")]
    public class LLMControllerPersonalityPromptPool : ScriptableObject
    {
        [field: SerializeField]
        public LLMPersonalityPrompt DefaultPersonalityPrompt { get; private set; }
        [field: SerializeField]
        public LLMPersonalityPrompt AlwaysAnswerDebugPrompt { get; private set; }
        public ReadOnlyCollection<LLMPersonalityPrompt> PersonalityPrompts => personalityPrompts.AsReadOnly();
        [SerializeField] private List<LLMPersonalityPrompt> personalityPrompts = new();

        [System.Serializable]
        public class LLMPersonalityPrompt
        {
            [Tooltip("Only for internal use.")]
            public string title;
            [Multiline(6)]
            public string personalityPrompt;
            [Multiline(3)]
            public string commsBusyPrompt;
            [Multiline(3)]
            public string commpsNotBusyPrompt;
        }

        /// <summary>
        /// Unity's integer Random.Range excludes its maximum, so every index from 0 to Count-1 can
        /// be picked. The pool must not be empty: with zero entries the range returns 0 and
        /// indexing the list throws.
        /// </summary>
        public LLMPersonalityPrompt ReturnRandomPersonalityPrompt()
        {
            return personalityPrompts[Random.Range(0, personalityPrompts.Count)];
        }
    }
}
