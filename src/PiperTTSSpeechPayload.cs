/*
 * Holds the text, voice, speaker and length scale for a Piper request.
 */
using System.Net.Http.Headers;
using UnityEngine;

public class PiperTTSSpeechPayload
{
	public string text;
	public string voice;
	public int speaker_id;
	public float length_scale;
}
