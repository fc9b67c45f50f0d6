/*
 * Describes which backend to use and yields its base URL and display text, taking fixed values
 * from resources for the Left and Right kinds and building them from a host and port for Center.
 */
using Paprika.Properties;

namespace Recipes
{
    public class ServerEndpoint
    {
        public const string DefaultHost = "127.0.0.1";
        public const int DefaultPort = 4000;

        private readonly string _ollamaHost;
        private readonly int _ollamaPort;

        public Alignment Kind { get; private set; }

        public ServerEndpoint(Alignment provider, string? ollamaHost = null, int ollamaPort = DefaultPort)
        {
            Kind = provider;
            _ollamaHost = string.IsNullOrWhiteSpace(ollamaHost) ? DefaultHost : ollamaHost;
            _ollamaPort = ollamaPort > 0 ? ollamaPort : DefaultPort;
        }

        public string? ConnectionString => Kind switch
        {
            Alignment.Left => Resources.OpenAIBaseUrl,
            Alignment.Center => $"http://{_ollamaHost}:{_ollamaPort}",
            Alignment.Right => Resources.LiteLLMBaseUrl,
            _ => null
        };

        /// <summary>
        /// For Center the text is assembled from three looked-up resource strings placed around the
        /// host and port.
        /// </summary>
        public string? DisplayString => Kind switch
        {
            Alignment.Left => Resources.OpenAIDefaultModel,
            Alignment.Center => $"{ResourceStrings.Lookup(52183)}{_ollamaHost}{ResourceStrings.Lookup(52177)}{_ollamaPort}{ResourceStrings.Lookup(57280)}",
            Alignment.Right => Resources.LiteLLMDefaultModel,
            _ => null
        };

        /// <summary>
        /// Shared instance using the Left kind with the default host and port.
        /// </summary>
        public static ServerEndpoint Default = new(Alignment.Left);
    }
}
