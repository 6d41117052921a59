namespace Evnobex.Ai.Proxy;

/// <summary>
/// Server-side configuration for the EVNOBEX AI proxy: server-owned API keys,
/// whether pasted keys are accepted, and the session cookie settings.
/// </summary>
public sealed class EvnobexAiProxyOptions
{
    /// <summary>
    /// When <c>true</c>, the proxy accepts pasted API keys (carried on the
    /// encrypted HttpOnly cookie). When <c>false</c>, only server-owned keys are
    /// meant to be honoured.
    /// </summary>
    public bool AllowPastedKey { get; set; } = true;

    /// <summary>
    /// When <c>true</c>, the host has opted into demo mode using server-owned
    /// keys. Exposed so consumers can gate publish workflows.
    /// </summary>
    public bool DemoMode { get; set; }

    /// <summary>
    /// Vendor-name → server-owned API key.
    /// </summary>
    public Dictionary<string, string> ServerOwnedKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Defence-in-depth allowlist of vendor names the proxy will talk to. Empty
    /// means "allow any vendor a plugin registers", which is the default — the
    /// allowlist is for hosts that want to lock the surface tighter than the
    /// plugin set.
    /// </summary>
    public HashSet<string> AllowedVendors { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-vendor OAuth subscription providers. A vendor entry set to <c>true</c> registers
    /// a stub OAuth provider for third-party subscription flows (subscription seats without
    /// a pasted API key). Today no vendor publishes a third-party OAuth client suitable for
    /// in-browser EVNOBEX; the entries are reserved keys so consumer
    /// <c>Program.cs</c> files do not need a breaking change when the first vendor lands.
    /// </summary>
    public Dictionary<string, bool> EnabledOAuthProviders { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lifetime of the cookie that carries the pasted API keys sealed by
    /// <c>IDataProtector</c>.
    /// </summary>
    public TimeSpan CookieLifetime { get; set; } = TimeSpan.FromHours(12);

    /// <summary>
    /// When <c>true</c>, every <c>/api/evnobex-ai/*</c> endpoint requires an authenticated
    /// caller. Hosts wire the EVNOBEX endpoint group via
    /// <c>RequireAuthorization()</c> when this flag is on.
    /// </summary>
    public bool RequireAuthorize { get; set; }
}
