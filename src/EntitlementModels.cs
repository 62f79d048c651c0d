using System;
using System.Text.Json.Serialization;

namespace SymbolTracker;

/// <summary>
/// Plan & feature limits.
/// </summary>
public sealed class EntitlementFeatures
{
    /// <summary>
    /// Null means no symbol cap is set; the free plan sets it to 3.
    /// </summary>
    public int? MaxSymbols { get; set; }
    /// <summary>
    /// Defaults to 15 minutes when the server omits the field.
    /// </summary>
    public int MinManualRefreshMinutes { get; set; } = 15;
    public bool AutoRefresh { get; set; }
    public bool Alarms { get; set; }
}

public sealed class Entitlement
{
    public string Plan { get; set; } = "free";
    public string Status { get; set; } = "none";
    public DateTimeOffset? ValidUntil { get; set; }
    public string? Email { get; set; }
    public EntitlementFeatures Features { get; set; } = new();

    /// <summary>
    /// Derived from Plan, so it is not serialized; the comparison ignores case, so "PRO" also
    /// counts.
    /// </summary>
    [JsonIgnore]
    public bool IsPro => string.Equals(Plan, "pro", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fallback entitlement used wherever a response lacks one: 3 symbols, 15-minute manual
    /// refresh, no auto refresh, no alarms.
    /// </summary>
    public static Entitlement Free(string? email = null) => new()
    {
        Plan = "free",
        Status = "none",
        Email = email,
        Features = new EntitlementFeatures
        {
            MaxSymbols = 3,
            MinManualRefreshMinutes = 15,
            AutoRefresh = false,
            Alarms = false
        }
    };
}

public sealed class PublicUser
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Plan { get; set; } = "free";
    public DateTimeOffset? PlanValidUntil { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class AuthResponse
{
    public string Token { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public PublicUser User { get; set; } = new();
    /// <summary>
    /// Defaults to the free plan so callers never see a null entitlement when the field is absent.
    /// </summary>
    public Entitlement Entitlement { get; set; } = Entitlement.Free();
}

public sealed class AnonymousAuthResponse
{
    public string Token { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public string IdentityType { get; set; } = "anonymous";
    public Entitlement Entitlement { get; set; } = Entitlement.Free();
}

public sealed class MeResponse
{
    public PublicUser User { get; set; } = new();
    public Entitlement Entitlement { get; set; } = Entitlement.Free();
}
