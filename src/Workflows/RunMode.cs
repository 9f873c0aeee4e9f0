namespace AiSrt.Workflows
{
    /// <summary>Selects the behavior for a single aisrt invocation</summary>
    public enum RunMode
    {
        /// <summary>Default translation mode of the app</summary>
        Translate,

        /// <summary>Lists the streams of the input</summary>
        Streams,

        /// <summary>Extracts streams from the input</summary>
        Extract,

        /// <summary>Transcribes audio into subtitles</summary>
        Transcribe
    }
}
