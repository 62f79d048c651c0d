using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using SymbolTracker.Localization;

namespace SymbolTracker;

/// <summary>
/// Thrown by LoginAsync when the gateway answers that this Pro account is active on another PC and
/// must be moved to this one first.
/// </summary>
public sealed class DeviceActivationRequiredException(string message) : Exception(message);

public sealed record DeviceTransferCodeRequest(string Message, string TransferCode);

/// <summary>
/// The account calls of the gateway, and the session they leave in AccountSessionStore.
/// </summary>
public sealed class AccountService
{
    private const string DeviceActivationRequiredCode = "device_activation_required";

    private readonly string _deviceKey = AccountDeviceStore.GetOrCreateDeviceKey();
    private StoredAccountSession? _session = AccountSessionStore.Load();

    /// <summary>
    /// An anonymous session counts as signed out.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(_session?.Token)
        && !string.Equals(_session.IdentityType, "anonymous", StringComparison.OrdinalIgnoreCase);

    public string? Email => _session?.Email;

    public Entitlement Entitlement => _session?.CachedEntitlement ?? Entitlement.Free();

    public bool IsPro => Entitlement.IsPro;

    public async Task LoginAsync(string email, string password)
    {
        using var http = GatewayHttp.CreateClient();
        using var response = await http.PostAsJsonAsync("v1/auth/login", new { email, password, deviceKey = _deviceKey });
        if (response.StatusCode == HttpStatusCode.Conflict
            && await GatewayHttp.ReadTextAsync(response, ["code"]) == DeviceActivationRequiredCode)
        {
            throw new DeviceActivationRequiredException(
                await GatewayHttp.ReadErrorAsync(response) ?? LocalizationManager.Get("DeviceTransferTitle"));
        }

        await StoreAuthAsync(response);
    }

    public async Task RegisterAsync(string email, string password)
    {
        using var http = GatewayHttp.CreateClient();
        using var response = await http.PostAsJsonAsync("v1/auth/register", new { email, password, deviceKey = _deviceKey });
        await StoreAuthAsync(response);
    }

    public async Task<DeviceTransferCodeRequest> RequestDeviceTransferCodeAsync(string email, string password)
    {
        using var http = GatewayHttp.CreateClient();
        using var response = await http.PostAsJsonAsync(
            "v1/auth/device-transfer/request", new { email, password, deviceKey = _deviceKey });
        var answer = await GatewayHttp.ReadAsync<GatewayAnswer>(response);
        return new DeviceTransferCodeRequest(answer?.Message ?? string.Empty, answer?.TransferCode ?? string.Empty);
    }

    public async Task ConfirmDeviceTransferAsync(string email, string password, string code)
    {
        using var http = GatewayHttp.CreateClient();
        using var response = await http.PostAsJsonAsync(
            "v1/auth/device-transfer/confirm", new { email, password, code, deviceKey = _deviceKey });
        await StoreAuthAsync(response);
    }

    /// <summary>
    /// Returns the text to show: the gateway's message, else "PasswordResetCodeIssued".
    /// </summary>
    public async Task<string> RequestPasswordResetAsync(string email)
    {
        using var http = GatewayHttp.CreateClient();
        using var response = await http.PostAsJsonAsync("v1/auth/password-reset/request", new { email });
        var answer = await GatewayHttp.ReadAsync<GatewayAnswer>(response);
        return string.IsNullOrWhiteSpace(answer?.Message)
            ? LocalizationManager.Get("PasswordResetCodeIssued")
            : answer.Message;
    }

    public async Task ResetPasswordAsync(string email, string code, string newPassword)
    {
        using var http = GatewayHttp.CreateClient();
        using var response = await http.PostAsJsonAsync("v1/auth/password-reset/confirm", new { email, code, newPassword });
        await GatewayHttp.EnsureSuccessAsync(response);
    }

    /// <summary>
    /// A 401 means the token is no longer valid, so the session is cleared.
    /// </summary>
    public async Task RefreshEntitlementAsync()
    {
        if (_session is null || !IsSignedIn)
        {
            return;
        }

        using var http = GatewayHttp.CreateClient();
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "v1/me");
        using var response = await http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            ClearSession();
            return;
        }

        var me = await GatewayHttp.ReadAsync<MeResponse>(response)
            ?? throw new InvalidOperationException(LocalizationManager.Get("EmptyAuthResponse"));
        _session.Email = string.IsNullOrWhiteSpace(me.User.Email) ? _session.Email : me.User.Email;
        _session.CachedEntitlement = me.Entitlement;
        _session.CachedAt = DateTimeOffset.UtcNow;
        AccountSessionStore.Save(_session);
    }

    /// <summary>
    /// The local session is cleared even when the gateway cannot be reached.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            if (IsSignedIn)
            {
                using var http = GatewayHttp.CreateClient();
                using var request = CreateAuthorizedRequest(HttpMethod.Post, "v1/auth/logout");
                using var response = await http.SendAsync(request);
            }
        }
        catch
        {
        }
        finally
        {
            ClearSession();
        }
    }

    public async Task DeleteAccountAsync(string password)
    {
        using var http = GatewayHttp.CreateClient();
        using var request = CreateAuthorizedRequest(HttpMethod.Post, "v1/account/delete");
        request.Content = JsonContent.Create(new { password });
        using var response = await http.SendAsync(request);
        await GatewayHttp.EnsureSuccessAsync(response);
        ClearSession();
    }

    private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string path) =>
        GatewayHttp.CreateRequest(method, path, _session?.Token, _deviceKey);

    private async Task StoreAuthAsync(HttpResponseMessage response)
    {
        var auth = await GatewayHttp.ReadAsync<AuthResponse>(response);
        if (auth is null || string.IsNullOrWhiteSpace(auth.Token))
        {
            throw new InvalidOperationException(LocalizationManager.Get("EmptyAuthResponse"));
        }

        var now = DateTimeOffset.UtcNow;
        _session = new StoredAccountSession
        {
            Token = auth.Token,
            TokenIssuedAt = now,
            TokenExpiresAt = auth.ExpiresAt,
            IdentityType = "user",
            Email = auth.User.Email,
            CachedEntitlement = auth.Entitlement,
            CachedAt = now
        };
        AccountSessionStore.Save(_session);
    }

    private void ClearSession()
    {
        _session = null;
        AccountSessionStore.Clear();
    }

    private sealed record GatewayAnswer(string? Message, string? TransferCode);
}
