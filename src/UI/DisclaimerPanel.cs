/*
 * Holds the agree button of a disclaimer locked during a timed sequence. Initialize starts a
 * coroutine and disables the button. The coroutine plays the audio after half a second and enables
 * the button 25 seconds later. AgreeButton stops the audio and opens the TermsOfUse window.
 */
using System.Collections;
using Michsky.MUIP;
using UnityEngine;

namespace UI
{
    public class DisclaimerPanel : MonoBehaviour
    {
        [SerializeField] private MainInterface mainInterface;
        [SerializeField] private ButtonManager agreeButton;
        [SerializeField] private AudioSource disclaimerSfx;

        private const float waitTime = 25f;
        
        public void Initialize()
        {
            StartCoroutine(SequenceAsync());
            
            // The coroutine stops at its first wait before this line runs, so the button is
            // disabled before the later enable.
            agreeButton.Interactable(false);
        }

        public void AgreeButton()
        {
            disclaimerSfx.Stop();
            mainInterface.OpenWindow("TermsOfUse");
        }

        private IEnumerator SequenceAsync()
        {
            yield return new WaitForSeconds(0.5f);
            disclaimerSfx.Play();
            yield return new WaitForSeconds(waitTime);
            agreeButton.Interactable(true);
        }
    }
}
