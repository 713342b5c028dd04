/*
 * Reveals a string in a TextMeshPro label one character at a time, adding one character every 0.01
 * seconds.
 */
using System.Collections;
using UnityEngine;


    namespace UI
    {
        /// <summary>
        /// Reveals text character-by-character.
        /// </summary>
        public class TypewriterEffect : MonoBehaviour
        {
            [SerializeField]
            private TMPro.TextMeshProUGUI description;

            private const float delay = 0.01f;

            private string fullText;

            private string CurrentText
            {
                set => description.text = value;
            }

            public void SyncText(string fullText)
            {
                this.fullText = fullText;
                CurrentText = string.Empty;

                // Stopping the previous reveal first keeps two coroutines from writing different
                // strings into the same label.
                StopAllCoroutines();
                StartCoroutine(ShowText());
            }

            private IEnumerator ShowText()
            {
                // Runs up to i == Length inclusive so the last step shows the whole text; for
                // "abc" the label reads "", "a", "ab", then "abc".
                for (int i = 0; i <= fullText.Length; i++)
                {
                    CurrentText = fullText[..i];
                    yield return new WaitForSeconds(delay);
                }
            }
        }
    }
