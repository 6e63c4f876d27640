/*
 * Fetches a list of server endpoints over HTTP, accepts a few JSON layouts, and appends fixed
 * fallback endpoints on every call. Each call builds a cache-busting URL, parses the response,
 * then trims and deduplicates the entries. Every accepted entry and every fallback is passed to
 * SecureVault.RegisterAuthorizedServer before the merged list is returned. Network, HTTP and JSON
 * errors are swallowed, so the caller always gets at least the fallback entries.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using System.Text.Json;

namespace CydeTec.Services
{
    public class EndpointService
    {
        /// <summary>
        /// One client per instance, reused by every call; its default headers apply to each
        /// request.
        /// </summary>
        private readonly HttpClient _httpClient;

        public EndpointService()
        {
            // Timeout explícito de 7s para evitar congelamientos en el panel si no hay conexión
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(7)
            };
            // Every request carries this User-Agent and no-cache, no-store, must-revalidate
            // headers.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "CydeTec/1.0");
            _httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true
            };
        }

        /// <summary>
        /// A null url is replaced by SecureVault.GetApiEndpointsUrl(); any other value, even an
        /// empty one, is used as given.
        /// </summary>
        public async Task<List<string>> GetAvailableEndpointsAsync(string? url = null)
        {
            if (url == null)
            {
                url = SecureVault.GetApiEndpointsUrl();
            }
            var parsed = new List<string>();
            try
            {
                // Anti-cache real: evita quedarse con una lista vieja cacheada
                string cacheBypassUrl = url.Contains("?") ? url + "&_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() : url + "?_t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // A URL without '?' gets '?_t=' plus the current Unix seconds, and one that has a
                // query gets '&_t='. A non-success status leaves the remote list empty without
                // throwing.
                var response = await _httpClient.GetAsync(cacheBypassUrl);
                if (response.IsSuccessStatusCode)
                {
                    string jsonStr = await response.Content.ReadAsStringAsync();
                    // Invalid JSON throws here and is caught below, which leaves only the
                    // fallbacks; a later throw, such as GetString on a non-string host, keeps the
                    // entries already added.
                    using var doc = JsonDocument.Parse(jsonStr);
                    var root = doc.RootElement;
                    
                    // Top-level array: strings are used directly, objects give their host
                    // property, or server when host is absent, and other item kinds are skipped.
                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in root.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                string ep = item.GetString()?.Trim() ?? "";
                                // Entries that are empty after trimming or already present (exact,
                                // case-sensitive match) are ignored, so each one is registered
                                // only once per call.
                                if (!string.IsNullOrEmpty(ep) && !parsed.Contains(ep))
                                {
                                    SecureVault.RegisterAuthorizedServer(ep);
                                    parsed.Add(ep);
                                }
                            }
                            else if (item.ValueKind == JsonValueKind.Object)
                            {
                                if (item.TryGetProperty("host", out var hostElem) || item.TryGetProperty("server", out hostElem))
                                {
                                    string ep = hostElem.GetString()?.Trim() ?? "";
                                    if (!string.IsNullOrEmpty(ep) && !parsed.Contains(ep))
                                    {
                                        SecureVault.RegisterAuthorizedServer(ep);
                                        parsed.Add(ep);
                                    }
                                }
                            }
                        }
                    }
                    else if (root.ValueKind == JsonValueKind.Object)
                    {
                        // Top-level object: reads the servers array, or endpoints when servers is
                        // absent; object items in it are read only through host.
                        if (root.TryGetProperty("servers", out var serversElem) || root.TryGetProperty("endpoints", out serversElem))
                        {
                            if (serversElem.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in serversElem.EnumerateArray())
                                {
                                    string ep = item.ValueKind == JsonValueKind.String ? item.GetString()?.Trim() ?? "" : (item.TryGetProperty("host", out var h) ? h.GetString()?.Trim() ?? "" : "");
                                    if (!string.IsNullOrEmpty(ep) && !parsed.Contains(ep))
                                    {
                                        SecureVault.RegisterAuthorizedServer(ep);
                                        parsed.Add(ep);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { } // Fallo silencioso de red para garantizar estabilidad

            // Registrar los servidores de respaldo como autorizados
            foreach (var fb in FallbackEndpoints)
            {
                // Fallbacks are registered on every call, whether or not the fetch succeeded.
                SecureVault.RegisterAuthorizedServer(fb);
            }

            // Respaldo si no se obtuvo ningún servidor de la lista remota
            if (parsed.Count == 0)
            {
                // When nothing usable was fetched, the result is exactly the fallback entries, in
                // order.
                parsed.AddRange(FallbackEndpoints);
            }
            else
            {
                // Otherwise the fallbacks are appended after the remote entries, skipping any
                // already listed.
                foreach (var fb in FallbackEndpoints)
                {
                    if (!parsed.Contains(fb))
                    {
                        parsed.Add(fb);
                    }
                }
            }

            return parsed;
        }

        // Servidores nativos autorizados para respaldo exacto
        private static readonly string[] FallbackEndpoints = { SecureVault.GetDefaultRadioServer(), SecureVault.GetDefaultRadiosServer() };
    }
}
