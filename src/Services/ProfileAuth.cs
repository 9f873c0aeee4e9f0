namespace AiSrt.Services
{
    /// <summary>Supported provider authentication styles</summary>
    public enum ProfileAuth
    {
        /// <summary>Authorization Bearer header</summary>
        Bearer,

        /// <summary>API key sent in a dedicated header</summary>
        ApiKeyHeader,

        /// <summary>Header omitted entirely</summary>
        None
    }
}
