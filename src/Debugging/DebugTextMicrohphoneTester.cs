/*
 * SubmitPhrase splits the input field's text into words and posts both the full text and the word
 * list to the speech transcription component.
 */
using TMPro;
using UnityEngine;

namespace Debugging
{
    public class DebugTextMicrohphoneTester : MonoBehaviour
    {
        [SerializeField]
        private SpeechTranscription speechTranscription;
        [SerializeField]
        private TMP_InputField      inputField;

        public void SubmitPhrase()
        {
            var phraseAsList = StringUtilities.ReturnWordsInStringAsList(inputField.text);
            speechTranscription.PostTranscription(inputField.text, phraseAsList, false);
        }
    }
}
