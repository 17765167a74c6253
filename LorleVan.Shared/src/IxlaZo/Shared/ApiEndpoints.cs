using System;

namespace IxlaZo.Shared
{
    public enum DeployEnvironment { Production, Staging, External, Development }

    /// <summary>
    /// Where the web API and the web app are. Read once from environment variables:
    /// LORLEVAN_API_BASE_URL (default http://127.0.0.1:5080/, the local stand-in server),
    /// LORLEVAN_WEB_BASE_URL, LORLEVAN_UPDATE_FEED_URL and LORLEVAN_ENVIRONMENT.
    /// </summary>
    public static class ApiEndpoints
    {
        public const string DefaultBaseUrl = "http://127.0.0.1:5080/";

        /// <summary>Always ends with '/', so relative routes resolve below it.</summary>
        public static string BaseUrl { get; } = Read("LORLEVAN_API_BASE_URL", DefaultBaseUrl).TrimEnd('/') + "/";

        public static string WebBaseUrl { get; } = Read("LORLEVAN_WEB_BASE_URL", BaseUrl).TrimEnd('/');

        public static string UpdateFeedUrl { get; } = Read("LORLEVAN_UPDATE_FEED_URL", BaseUrl + "updates/feed.xml");

        /// <summary>Named by LORLEVAN_ENVIRONMENT; otherwise Development on this machine's loopback and Production elsewhere.</summary>
        public static DeployEnvironment ActiveEnvironment { get; } =
            Enum.TryParse(Read("LORLEVAN_ENVIRONMENT", ""), true, out DeployEnvironment named) ? named
            : new Uri(BaseUrl).IsLoopback ? DeployEnvironment.Development : DeployEnvironment.Production;

        public static bool IsProduction => ActiveEnvironment == DeployEnvironment.Production;

        /// <summary>Keeps accounts and cached state of different environments apart ("production", "staging", …).</summary>
        public static string EnvironmentTag => ActiveEnvironment.ToString().ToLowerInvariant();

        /// <summary>Appended to window titles outside production, e.g. " [Staging]".</summary>
        public static string NonProdTitleSuffix => IsProduction ? string.Empty : " [" + ActiveEnvironment + "]";

        private static string Read(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }
}
