/*
 * Describes the outcome of one transcription attempt through read-only properties, built only by
 * static factories that set the result type, text, words and error message together. The private
 * constructor replaces every null argument with an empty string or empty list, so readers never
 * get null. A success can carry a second fallback transcription with its own words. IsValid
 * accepts only a success with non-empty text and at least one word.
 */
using System.Collections.Generic;

namespace SpeechEngine
{
	public class TranscriptionResult
	{
		public TranscriptionResultType ResultType { get; }
		public string Transcription { get; }
		public List<string> Words { get; }
		public string RawInput { get; }
		public string ErrorMessage { get; }
		public string FallbackTranscription { get; }
		public List<string> FallbackWords { get; }

		/// <summary>
		/// Only the fallback text counts here; fallback words alone do not make this true.
		/// </summary>
		public bool HasFallback => !string.IsNullOrEmpty(FallbackTranscription);

		public bool IsValid => ResultType == TranscriptionResultType.Success && !string.IsNullOrEmpty(Transcription) && Words != null && Words.Count > 0;

		private TranscriptionResult(TranscriptionResultType resultType, string transcription, List<string> words, string rawInput, string errorMessage, string fallbackTranscription = null, List<string> fallbackWords = null)
		{
			ResultType = resultType;
			Transcription = transcription ?? string.Empty;
			Words = words ?? new List<string>();
			RawInput = rawInput ?? string.Empty;
			ErrorMessage = errorMessage ?? string.Empty;
			FallbackTranscription = fallbackTranscription ?? string.Empty;
			FallbackWords = fallbackWords ?? new List<string>();
		}

		public static TranscriptionResult Success(string transcription, List<string> words, string rawInput = null)
		{
			return new TranscriptionResult(TranscriptionResultType.Success, transcription, words, rawInput, null);
		}

		public static TranscriptionResult SuccessWithFallback(string transcription, List<string> words, string fallbackTranscription, List<string> fallbackWords, string rawInput = null)
		{
			return new TranscriptionResult(TranscriptionResultType.Success, transcription, words, rawInput, null, fallbackTranscription, fallbackWords);
		}

		/// <summary>
		/// Failure factories leave the text and word lists empty and set a fixed error message,
		/// except NetworkError, which stores the caller's message.
		/// </summary>
		public static TranscriptionResult NoAudio()
		{
			return new TranscriptionResult(TranscriptionResultType.NoAudio, string.Empty, new List<string>(), null, "No audio detected");
		}

		public static TranscriptionResult ParseFailed(string rawInput)
		{
			return new TranscriptionResult(TranscriptionResultType.ParseFailed, string.Empty, new List<string>(), rawInput, "Failed to parse transcription");
		}

		public static TranscriptionResult NetworkError(string error)
		{
			return new TranscriptionResult(TranscriptionResultType.NetworkError, string.Empty, new List<string>(), null, error);
		}

		public static TranscriptionResult Cancelled()
		{
			return new TranscriptionResult(TranscriptionResultType.Cancelled, string.Empty, new List<string>(), null, "Operation cancelled");
		}

		/// <summary>
		/// Typed as Success but never IsValid, since the text is empty and there are no words.
		/// </summary>
		public static TranscriptionResult Empty()
		{
			return new TranscriptionResult(TranscriptionResultType.Success, string.Empty, new List<string>(), null, null);
		}
	}
}
