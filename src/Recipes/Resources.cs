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
    }
}
