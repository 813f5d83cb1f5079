namespace Utilities
{
    /// <summary>
    /// Keys and formats shared by the services.
    /// </summary>
    public static class IxmelorResource
    {
        /// <summary>
        /// DI key of the text logger.
        /// </summary>
        public const string TextLoggerKey = "TextLogger";

        /// <summary>
        /// Log entry of an exception: method, message, source, stack trace.
        /// </summary>
        public const string LogFormat = "{0}: {1} (source: {2}) {3}";
    }
}
