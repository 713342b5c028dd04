/*
 * Sends the typed text to SpeechTranscription as if it were spoken, together with the same text
 * split into a list of words.
 */
using TMPro;
using UnityEngine;

namespace UI
{
    public class SayItButton : MonoBehaviour
    {
        [SerializeField] private SpeechTranscription speechTranscription;
        [SerializeField] private TMP_InputField inputField;

        public void SubmitPhrase()
        {
            // Convert to argument list
            var args = StringUtilities.ReturnWordsInStringAsList(inputField.text);
            speechTranscription.PostTranscription(inputField.text, args, false);
        }
    }
}
