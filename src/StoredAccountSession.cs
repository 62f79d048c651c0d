using System;

namespace SymbolTracker;

/// <summary>Persisted account session.</summary>
public sealed class StoredAccountSession
{
    /// <summary>
    /// Every field is nullable so a partly written or empty session can still load.
    /// </summary>
    public string? Token { get; set; }
    public DateTimeOffset? TokenIssuedAt { get; set; }
    public DateTimeOffset? TokenExpiresAt { get; set; }
    public string? IdentityType { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Last known entitlement, kept with CachedAt so its age can be judged.
    /// </summary>
    public Entitlement? CachedEntitlement { get; set; }
    public DateTimeOffset? CachedAt { get; set; }
}
