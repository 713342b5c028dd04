/*
 * Pairs the text shown for a phrase with the text to be spoken, which can be given separately or
 * the same for both.
 */
using System;
using System.Net.Http.Headers;
using UnityEngine.Serialization;

[Serializable]
public struct TextSpeakPhrase
{
    public string text;
    public string speak;

    /// <summary>
    /// Empty only when both parts are null or empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(text) && string.IsNullOrEmpty(speak);
    public TextSpeakPhrase(string textPhrase, string speakPhrase)
    {
        this.text = textPhrase;
        this.speak = speakPhrase;
    }
    
    // Same phrase for both
    public TextSpeakPhrase(string textSpeechPhrase)
    {
        this.text = textSpeechPhrase;
        this.speak = textSpeechPhrase;
    }
}
