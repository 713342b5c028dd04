/*
 * Raises the logo chime event, which AudioManager answers by playing the chime sound.
 */
namespace ATC
{
    using UnityEngine;

    public class ChimeTrigger : MonoBehaviour
    {
        [SerializeField]
        private AudioSFXEvent onLogoChime = null;

        public void OnAudioChimeTrigger()
        {
            onLogoChime.Invoke();
        }
    }
}
