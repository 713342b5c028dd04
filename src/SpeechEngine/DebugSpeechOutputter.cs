/*
 * Displays every speech request as text. While enabled, it listens to a speech event and adds each
 * phrase to a list. It then rebuilds the whole text box, joining entries with TextMeshPro
 * line-break tags.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace SpeechEngine
{
    public class DebugSpeechOutputter : MonoBehaviour
    {
        [SerializeField] private SpeechTransmissionEvent onGenerateSpeechRequest;
        [SerializeField] private TMP_Text textBox;

        private List<string> textEntries = new List<string>();

        private void GenerateSpeech(SpeechTransmission request)
        {
            textEntries.Add(request.textSpeakPhrase.text);
            StringBuilder builder = new StringBuilder();
            foreach (var entry in textEntries) { builder.Append(entry + "<br>");}
            textBox.text = builder.ToString();
        }
        
        private void Start()
        {
            textBox.text = string.Empty;
        }
        private void OnEnable()
        {
            // Paired with the removal in OnDisable, so a disabled outputter receives nothing and
            // re-enabling adds no duplicate handler.
            onGenerateSpeechRequest.OnEvent += GenerateSpeech;
        }
        private void OnDisable()
        {
            onGenerateSpeechRequest.OnEvent -= GenerateSpeech;
        }
    }
}
