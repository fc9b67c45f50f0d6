namespace Paprika.Properties
{
    /// <summary>
    /// Addresses and default models of the servers <see cref="Recipes.ServerEndpoint"/> offers.
    /// Every address points at this machine (the same host and port as --server ollama); --server,
    /// --server-host and --server-port choose another.
    /// </summary>
    internal static class Resources
    {
        private static string LocalServer => $"http://{Recipes.ServerEndpoint.DefaultHost}:{Recipes.ServerEndpoint.DefaultPort}";

        internal static string OpenAIBaseUrl => LocalServer;

        internal static string LiteLLMBaseUrl => LocalServer;

        internal static string OpenAIDefaultModel => null;

        internal static string LiteLLMDefaultModel => null;

        // DSN of the error-reporting service (Sentry); empty leaves crash reporting off.
        internal static string SentryDsn => "";

        // Names of the mail providers and connection security modes, shown in the mail settings and
        // stored as the chosen setting (MailProviderExtensions, SecurityModeExtensions).
        internal static string lng_custom => "SMTP";

        internal static string lng_gmail => "Gmail";

        internal static string lng_automatic => "Automatic";

        internal static string lng_ssl_tls => "SSL/TLS";

        internal static string lng_starttls => "STARTTLS";

        // Log messages of UrlLauncher and DragReorderBehavior (ReorderAndUrlHelpers.cs).
        internal static string lng_msg_link_open_failed => "Opening the link ";

        internal static string lng_msg_could_not_open => " failed: ";

        internal static string lng_drag_drop_failure_caption => "Dragging failed";

        internal static string drag_drop_failure_message => "Dragging failed";

        internal static string lng_drop_failure_caption => "Dropping failed";
    }
}
