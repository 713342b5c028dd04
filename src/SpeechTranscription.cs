using UnityEngine;
using System.Collections.Generic;
using SpeechEngine;

//A scriptable object to store a speech recognition result.
//Has full fidelity with the input processing, keeps track of the full details of a transcription result, and ensures backwards compatibility with the old speech transcription system.
//
//Sends a string event to notify listeners of a new transcription.
[CreateAssetMenu(menuName = "TorriLio/Speech Transcription")]
public class SpeechTranscription : ScriptableObject
{
    //Fields.
    [SerializeField]
    private SpeechConversionTable transcriptionErrorConverter;

    //Full transcription result of the last transcription.
    public TranscriptionResult CurrentResult { get; private set; }

    //A cached transcription result that can be stored for later use.
    public TranscriptionResult CachedResult { get; private set; }

    //Stores the last transcription result for the main speech or text input after pushing the current result to the result. Doesn't get consumed.
    public TranscriptionResult LastResult { get; private set; }

    //Newest transcription string the last transcription.
    //Uses CurrentResult, so it will be empty if there is no result or if it's been consumed.
    public string Transcription => CurrentResult?.Transcription ?? string.Empty;

    //Newest transcription list of words for the last transcription.
    //Uses CurrentResult, so it will be empty if there is no result or if it's been consumed.
    public List<string> Words => CurrentResult?.Words ?? new List<string>();

    //Last transcription string. Doesn't get consumed.
    public string LastTranscription => LastResult?.Transcription ?? string.Empty;

    //Last transcription list of words. Doesn't get consumed.
    public List<string> LastWords => LastResult?.Words ?? new List<string>();

    //Cached transcription string. Doesn't get consumed.
    public string CachedTranscription => CachedResult?.Transcription ?? string.Empty;

    //Cached transcription list of words. Doesn't get consumed.
    public List<string> CachedWords => CachedResult?.Words ?? new List<string>();

    //Fallback transcription strings and words.
    public string FallbackTranscription => CurrentResult?.FallbackTranscription ?? string.Empty;
    public List<string> FallbackWords => CurrentResult?.FallbackWords ?? new List<string>();
    public bool HasFallback => CurrentResult?.HasFallback ?? false;

    //Cached fallback transcription strings and words.
    public string CachedFallbackTranscription => CachedResult?.FallbackTranscription ?? string.Empty;
    public List<string> CachedFallbackWords => CachedResult?.FallbackWords ?? new List<string>();
    public bool CachedHasFallback => CachedResult?.HasFallback ?? false;

    //Flags for transmission metadata.
    [field: SerializeField]
    public bool LastPostIsAutoResponse { get; private set; } = false;

    //Speech transmission consumed flag.
    [field: SerializeField]
    public bool Consumed { get; private set; } = false;

    //Error flag. Used to determine if the last transcription was valid or not.
    [field: SerializeField]
    public bool TranscriptionReady { get; private set; } = false;

    //On speech transcription event.
    [field: SerializeField]
    public StringEvent OnNewSpeechTranscription { get; private set; }

    //Backwards compatible methods for the old system.
    //
    //Prefer using the new methods for new code, but these methods are provided for backwards compatibility with existing code that uses the old speech transcription system.

    //Posts a result to the speech transcription system. Does not consume the result, so it can be peeked and consumed later. Also invokes the event for new speech transcription.
    public void PostResult(TranscriptionResult result, bool postAsAutoResponse = false)
    {
        //Automatically push current result to LastResult if it's valid, so that LastResult always contains the last valid transcription result. This way, when new results are posted, the old result is retained as the LastResult until it's consumed or cleared.
        if (CurrentResult != null && CurrentResult.IsValid)
            LastResult = CurrentResult;

        CurrentResult = result;

        TranscriptionReady = true;
        // A new post is unconsumed again even if the previous one was consumed.
        Consumed = false;
        LastPostIsAutoResponse = postAsAutoResponse;

        // Reads result.Transcription directly, so a null result throws here after the state has
        // already changed.
        OnNewSpeechTranscription?.Invoke(result.Transcription);
    }

    //Consumes the current transcription and returns it. Returns an empty result if there is no result or it's already been consumed.
    public TranscriptionResult ConsumeResult()
    {
        // After consumption both Consume and Peek give a fresh empty result, while CurrentResult
        // itself stays set.
        if (Consumed)
            return TranscriptionResult.Empty();

        TranscriptionReady = false;
        Consumed = true;

        // Before any post CurrentResult is null, so this returns an empty result while still
        // marking it consumed.
        return CurrentResult ?? TranscriptionResult.Empty();
    }

    //Peeks the current transcription without consuming it. Returns an empty result if there is no result or it's already been consumed.
    public TranscriptionResult PeekResult()
    {
        if (Consumed)
            return TranscriptionResult.Empty();

        return CurrentResult ?? TranscriptionResult.Empty();
    }

    //Caches the current transcription result. If there is no valid current result, does nothing.
    public void CacheCurrentResult()
    {
        // An invalid current result leaves the old cache in place instead of clearing it.
        if (CurrentResult == null || !CurrentResult.IsValid)
            return;

        CachedResult = CurrentResult;
    }

    //Pushes the last transcription result to the cache. If there is no valid last result, does nothing.
    public void PushLastResultToCache()
    {
        if (LastResult != null && LastResult.IsValid)
            CachedResult = LastResult;
    }

    //Posts a new transcription with just the transcription string and words. Creates the proper structure so full fidelity with the input processing is maintained.
    public void PostTranscription(string transcription, List<string> words, bool postAsAutoResponse)
    {
        if (string.IsNullOrEmpty(transcription))
        {
            // Empty input still posts, so listeners get the event with an empty transcription.
            PostResult(TranscriptionResult.Empty(), postAsAutoResponse);
            return;
        }

        // The spoken text is normalised with the error converter; the raw text goes in as the
        // third argument.
        var speechTranscription = StringUtilities.ParseSpeechTranscription(transcription, transcriptionErrorConverter);

        var result = TranscriptionResult.Success(speechTranscription, words, transcription);

        PostResult(result, postAsAutoResponse);
    }

    //Posts a last transcription with just the transcription string and words. The transcription becomes the LastResult directly.
    public void PostLastTranscription(string transcription, List<string> words, bool postAsAutoResponse)
    {
        //Posts a transcription as is, without processing or fallback handling, and makes it the LastResult directly. Used for secondary transcriptions that don't need the full input processing or fallback handling.
        LastResult = TranscriptionResult.Success(transcription, words, null);
        LastPostIsAutoResponse = postAsAutoResponse;
    }

    //Backwards compatibility return and consume transcription by returning a tuple of the transcription string and words.
    public (string transcription, List<string> words) ReturnAndConsumeTranscription()
    {
        var result = ConsumeResult();

        return (result.Transcription, result.Words);
    }

    //Backwards compatibility return and peek transcription by returning a tuple of the transcription string and words without consuming it.
    public (string transcription, List<string> words) ReturnTranscription()
    {
        var result = PeekResult();

        return (result.Transcription, result.Words);
    }

    //Backwards compatibility consume the LastPostIsAutoResponse flag.
    public bool ReturnAndConsumeLastPostIsAutoResponse()
    {
        var val = LastPostIsAutoResponse;

        // Reading the flag clears it, so a second call returns false until the next post.
        LastPostIsAutoResponse = false;

        return val;
    }

    //Backwards compatibility methods.
    public void CacheTranscription()
    {
        CacheCurrentResult();
    }

    public void PushLastTranscriptionToCache()
    {
        PushLastResultToCache();
    }

    //Clears the transcription.
    public void ClearTranscription()
    {
        // Same valid-only hand-over to LastResult as in PostResult.
        if (CurrentResult != null && CurrentResult.IsValid)
            LastResult = CurrentResult;
        
        CurrentResult = TranscriptionResult.Empty();
        // Marked consumed so Consume and Peek return empty until the next post.
        Consumed = true;
        TranscriptionReady = false;
    }

    //Clear all data.
    public void ClearAll()
    {
        // Unlike ClearTranscription, this drops LastResult and the cache, and Consumed goes back
        // to false.
        CurrentResult = null;
        LastResult = null;
        CachedResult = null;
        TranscriptionReady = false;
        Consumed = false;
        LastPostIsAutoResponse = false;
    }
}
