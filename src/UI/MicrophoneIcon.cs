/*
 * Drives the microphone icon's MicrophoneOn animator flag from the push-to-talk event: pressing
 * turns it on one frame later, and releasing turns it off at once.
 */
using System.Collections;
using UnityEngine;

namespace UI
{
    public class MicrophoneIcon : MonoBehaviour
    {
        [SerializeField]
        private Animator animator;
        [SerializeField]
        private BoolEvent onPushToTalkButton;
        [SerializeField]
        private SessionInformationAsset sessionAsset;

        private const string micOnAnimProperty = "MicrophoneOn";

        public void OnPushToTalkButton(bool state){
            // Cancelling the pending switch-on means a release arriving before that frame has
            // passed leaves the icon off.
            StopAllCoroutines();
            if(state){
                StartCoroutine(StartAfterPause());
            }
            else{
                animator.SetBool(micOnAnimProperty, false);
            }
        }

        private IEnumerator StartAfterPause(){
            yield return null; 
            animator.SetBool(micOnAnimProperty, true);
        }

        private void OnEnable()
        {
            onPushToTalkButton.OnEvent += OnPushToTalkButton;
        }

        private void OnDisable()
        {
            onPushToTalkButton.OnEvent -= OnPushToTalkButton;
        }   
    }
}
