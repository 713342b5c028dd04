/*
 * Picks one character from Controllers by narrowing a candidate pool in stages and then making a
 * weighted random roll. The pool starts as premium or local voices depending on the shared
 * voice-quality setting. It is then narrowed by gender, by reservations in
 * VoiceReservationRegistry and by hold counts in VoiceUsageRegistry, and the previous pick is
 * dropped when others remain. Each narrowing step is skipped when it would leave nothing, so every
 * filter acts as a preference.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ControllerVoices
{
    /// <summary>
    /// Scriptable object used to define a set of character based on shared accent attributes
    /// 
    /// Used to return a random character from a set
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Controller Character Set")]
    public class ControllerCharacterSet : ScriptableObject
    {
        [field: Space]
        [field: SerializeField]
        public List<ControllerCharacter> Controllers { get; private set; } = new();

        [Space]
        [SerializeField]
        private VoiceQualityValue applicationVoiceQualitySetting;

        /// <summary>
        /// Not serialized. It remembers the last character this asset returned so that the next
        /// pick from the same asset can avoid repeating it.
        /// </summary>
        ControllerCharacter lastCharacterSelection;

        [field: SerializeField]
        public int AccentIndex { get; private set; }

        [field: SerializeField]
        public List<string> AccentAreaCodes { get; private set; } = new();

        public ControllerCharacter ReturnRandomControllerCharacter(VoiceGender genderFilter = VoiceGender.Unspecified)
        {
            var isPremiumSet = applicationVoiceQualitySetting.speechVoiceQuality == SpeechEngine.SpeechGenerator.SpeechVoiceQuality.Premium;
            var eligibleControllers = new List<ControllerCharacter>();

            if (isPremiumSet)
            {
                // With premium quality set but no character holding a premium key, the local pool
                // is used instead.
                eligibleControllers = ReturnAllPremiumControllers();
                if (eligibleControllers.Count == 0)
                    eligibleControllers = ReturnAllLocalControllers();
            }
            else
            {
                eligibleControllers = ReturnAllLocalControllers();
            }

            if (genderFilter != VoiceGender.Unspecified && eligibleControllers.Count > 0)
            {
                var genderFiltered = eligibleControllers.Where(c => c.Gender == genderFilter).ToList();
                if (genderFiltered.Count > 0)
                    eligibleControllers = genderFiltered;
            }

            if (VoiceReservationRegistry.HasReservations && eligibleControllers.Count > 0)
            {
                var unreserved = eligibleControllers.Where(c => !VoiceReservationRegistry.IsReserved(c)).ToList();
                if (unreserved.Count > 0)
                    eligibleControllers = unreserved;
            }

            if (eligibleControllers.Count == 0)
                return Controllers[0];

            eligibleControllers = FilterToLeastUsed(eligibleControllers);

            // Removed only when another candidate remains. If the last pick is not in the pool,
            // Remove leaves the pool unchanged.
            if (eligibleControllers.Count > 1)
                eligibleControllers.Remove(lastCharacterSelection);

            // Premium mode uses SelectionWeightEleven even when the pool has fallen back to local
            // voices.
            var selected = PickWeightedRandom(eligibleControllers, isPremiumSet);
            lastCharacterSelection = selected;
            return selected;
        }

        private static List<ControllerCharacter> FilterToLeastUsed(List<ControllerCharacter> candidates)
        {
            // Finds the lowest pair of (controller holds, total holds), comparing controller holds
            // first, then keeps every candidate with exactly that pair. For example, A(0,2),
            // B(0,1) and C(1,0) give the pair (0,1), so only B is kept. Any non-empty input yields
            // at least one result.
            int minCtrl = int.MaxValue;
            int minTotal = int.MaxValue;

            foreach (var c in candidates)
            {
                int ctrl = VoiceUsageRegistry.ControllerHoldCount(c);
                int total = VoiceUsageRegistry.TotalHoldCount(c);
                if (ctrl < minCtrl || (ctrl == minCtrl && total < minTotal))
                {
                    minCtrl = ctrl;
                    minTotal = total;
                }
            }

            var least = new List<ControllerCharacter>();
            foreach (var c in candidates)
            {
                if (VoiceUsageRegistry.ControllerHoldCount(c) == minCtrl
                 && VoiceUsageRegistry.TotalHoldCount(c) == minTotal)
                {
                    least.Add(c);
                }
            }
            return least;
        }

        private static ControllerCharacter PickWeightedRandom(List<ControllerCharacter> candidates, bool isEleven)
        {
            int totalWeight = 0;
            foreach (var c in candidates)
                totalWeight += isEleven ? c.SelectionWeightEleven : c.SelectionWeight;

            // When the weights sum to zero, the pick is uniform.
            if (totalWeight <= 0)
                return candidates[Random.Range(0, candidates.Count)];

            // Subtracts each weight from a roll in [0, total] until the roll drops below zero. For
            // example, weights 100 and 300 with a roll of 250 give 150 and then -150, so the
            // second candidate is chosen. The final return covers a roll equal to the total, which
            // the float Random.Range can produce.
            float roll = Random.Range(0f, totalWeight);
            foreach (var c in candidates)
            {
                roll -= isEleven ? c.SelectionWeightEleven : c.SelectionWeight;
                if (roll < 0f)
                    return c;
            }
            return candidates[candidates.Count - 1];
        }

        List<ControllerCharacter> ReturnAllPremiumControllers()
        {
            var premiumControllers = new List<ControllerCharacter>();

            foreach (var c in Controllers)
            {
                if (c.HasPremium)
                    premiumControllers.Add(c);
            }

            return premiumControllers;
        }

        List<ControllerCharacter> ReturnAllLocalControllers()
        {
            var localControllers = new List<ControllerCharacter>();

            foreach (var c in Controllers)
            {
                if (c.HasLocal)
                    localControllers.Add(c);
            }

            return localControllers;
        }

        void DebugReturnRandom()
        {
            Debug.Log(ReturnRandomControllerCharacter(VoiceGender.Unspecified).name);
        }

        void ClearSet()
        {
            Controllers.Clear();
        }
    }
}
