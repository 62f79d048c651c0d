using System;
using System.IO;
using System.Text.Json;

namespace SymbolTracker;

/// <summary>
/// Centralizes Free/Pro API origin selection.
/// Optional local gateway for developers with the Desktop API on 127.0.0.1:3000.
/// </summary>
public static class GatewayEndpoints
{
    public const string ProductionBaseUrl = "https://api.quotes-gateway.example";
    public const string LocalBaseUrl = "http://127.0.0.1:3000";

    public const string ConfigGatewayBaseUrlKey = "GatewayBaseUrl";
    public const string ConfigUseLocalGatewayKey = "UseLocalGateway";

    /// <summary>
    /// Guards _baseUrl and the flags that ResolveBaseUrl sets as side effects.
    /// </summary>
    private static readonly object Sync = new();
    private static string? _baseUrl;
    private static bool _useLocalGateway;
    private static string? _explicitGatewayBaseUrl;

    /// <summary>Current resolved API origin (no trailing slash).</summary>
    public static string BaseUrl
    {
        get
        {
            lock (Sync)
            {
                // Resolved lazily on first read if Initialize was never called; a bad URL throws
                // here.
                return _baseUrl ??= ResolveBaseUrl(AppDataPaths.DataDirectory);
            }
        }
    }

    public static bool IsUsingLocalGateway
    {
        get
        {
            // Forces resolution first so the flags below reflect the current source.
            _ = BaseUrl;
            lock (Sync)
            {
                return _useLocalGateway ||
                       string.Equals(
                           Normalize(_baseUrl ?? ProductionBaseUrl),
                           Normalize(LocalBaseUrl),
                           StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>Resolve gateway URL from env, then config.json.</summary>
    public static void Initialize(string? appBaseDirectory = null)
    {
        lock (Sync)
        {
            _baseUrl = ResolveBaseUrl(appBaseDirectory ?? AppDataPaths.DataDirectory);
        }
    }

    /// <summary>Force re-resolve (e.g. after saving config).</summary>
    public static void Reload(string? appBaseDirectory = null)
    {
        Initialize(appBaseDirectory);
    }

    /// <summary>
    /// Order: environment variable, then config GatewayBaseUrl, then UseLocalGateway, then
    /// production. Caller must hold Sync.
    /// </summary>
    private static string ResolveBaseUrl(string appBaseDirectory)
    {
        // The first variable wins even if it is only whitespace, so the second one is then not
        // used.
        var envUrl = Environment.GetEnvironmentVariable("QUADABEX_GATEWAY_URL")
                     ?? Environment.GetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL");
        if (!string.IsNullOrWhiteSpace(envUrl))
        {
            _explicitGatewayBaseUrl = envUrl.Trim();
            // An environment URL overrides any config flag.
            _useLocalGateway = false;
            return Normalize(envUrl);
        }

        var file = TryReadGatewaySettings(appBaseDirectory);
        _explicitGatewayBaseUrl = file.BaseUrl;
        _useLocalGateway = file.UseLocalGateway;

        if (!string.IsNullOrWhiteSpace(file.BaseUrl))
        {
            return Normalize(file.BaseUrl);
        }

        if (file.UseLocalGateway)
        {
            return Normalize(LocalBaseUrl);
        }

        return Normalize(ProductionBaseUrl);
    }

    /// <summary>
    /// Any read or parse error yields (false, null), so a broken config.json falls back to
    /// production.
    /// </summary>
    private static (bool UseLocalGateway, string? BaseUrl) TryReadGatewaySettings(string appBaseDirectory)
    {
        try
        {
            var path = Path.Combine(appBaseDirectory, "config.json");
            if (!File.Exists(path))
            {
                return (false, null);
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var useLocal = false;

            if (root.TryGetProperty(ConfigUseLocalGatewayKey, out var localEl))
            {
                useLocal = localEl.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => bool.TryParse(localEl.GetString(), out var on) && on,
                    _ => false
                };
            }

            string? url = null;
            if (root.TryGetProperty(ConfigGatewayBaseUrlKey, out var urlEl) && urlEl.ValueKind == JsonValueKind.String)
            {
                var raw = urlEl.GetString();
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    url = raw.Trim();
                }
            }

            return (useLocal, url);
        }
        catch
        {
            return (false, null);
        }
    }

    internal static string Normalize(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(
                $"Gateway base URL must be an absolute http(s) URL. Got: '{url}'.");
        }

        return trimmed;
    }

}
