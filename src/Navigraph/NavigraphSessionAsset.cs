/*
 * Tracks whether a Navigraph account is linked, plus its user name, subscription tier and subject,
 * in a serialized asset. Its state changes only through the paired set and clear methods.
 */
using UnityEngine;

namespace Navigraph
{
    [CreateAssetMenu(menuName = "TorriLio/Data/Navigraph Session Asset")]
    public class NavigraphSessionAsset : ScriptableObject
    {
        /// <summary>
        /// The field target serializes each auto-property's backing field, so the values show in
        /// the Inspector while the setters stay private.
        /// </summary>
        [field: SerializeField] public bool IsLinked { get; private set; } = false;
        [field: SerializeField] public string NavigraphUserName { get; private set; } = string.Empty;
        [field: SerializeField] public string NavigraphSubscriptionTier { get; private set; } = string.Empty;
        [field: SerializeField] public string NavigraphSubject { get; private set; } = string.Empty;

        public void SetLinked(string userName, string subscriptionTier, string subject)
        {
            IsLinked = true;
            // Null arguments become empty strings, so no text property is null after linking.
            NavigraphUserName = userName ?? string.Empty;
            NavigraphSubscriptionTier = subscriptionTier ?? string.Empty;
            NavigraphSubject = subject ?? string.Empty;
        }

        public void ClearLinked()
        {
            // Each property returns to its declared default, which matches the state of a new
            // asset.
            IsLinked = false;
            NavigraphUserName = string.Empty;
            NavigraphSubscriptionTier = string.Empty;
            NavigraphSubject = string.Empty;
        }
    }
}
