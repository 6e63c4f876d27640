using System;
using System.Collections.Generic;

namespace CydeTec.Services
{
    /// <summary>
    /// Holds the vendor's addresses and the set of servers the user may stream to. Only hosts
    /// registered from the server list (or the built-in fallbacks) are authorised.
    /// </summary>
    public static class SecureVault
    {
        private const string ApiEndpointsUrl = "https://zenrelix.example/api/servers.json";
        private const string DefaultRadioServer = "radio.zenrelix.example";
        private const string DefaultRadiosServer = "radios.zenrelix.example";

        private static readonly HashSet<string> _authorizedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();

        public static string GetApiEndpointsUrl() => ApiEndpointsUrl;

        public static string GetDefaultRadioServer() => DefaultRadioServer;

        public static string GetDefaultRadiosServer() => DefaultRadiosServer;

        public static void RegisterAuthorizedServer(string host)
        {
            string h = NormalizeHost(host);
            if (h.Length == 0) return;
            lock (_lock)
            {
                _authorizedServers.Add(h);
            }
        }

        public static bool IsServerAuthorized(string host)
        {
            string h = NormalizeHost(host);
            if (h.Length == 0) return false;
            lock (_lock)
            {
                return _authorizedServers.Contains(h);
            }
        }

        /// <summary>
        /// The same form MainWindow.GetSelectedServerHost gives, so a listed entry and the
        /// selected one compare equal.
        /// </summary>
        private static string NormalizeHost(string? host)
        {
            return (host ?? "").Trim().Replace("http://", "").Replace("https://", "").Replace("icy://", "").TrimEnd('/');
        }
    }
}
