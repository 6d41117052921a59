using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evnobex.Ai.Proxy;

/// <summary>
/// Stub OAuth subscription provider — owns one vendor's row in
/// <see cref="EvnobexAiProxyOptions.EnabledOAuthProviders"/>. A real OAuth token exchange
/// is not yet possible — none of the major vendors publish a third-party OAuth flow
/// suitable for an in-browser EVNOBEX call. The provider logs a one-time warning when
/// its vendor is asked for and returns null; other providers in the chain pick up the slack.
/// </summary>
internal abstract class OAuthSubscriptionAuthProviderStub : ISubscriptionAuthProvider
{
    private readonly ILogger _log;
    /// <summary>
    /// This flag is per instance and the providers are scoped, so the warning can repeat once per
    /// request scope, not once per process.
    /// </summary>
    private bool _warned;

    protected OAuthSubscriptionAuthProviderStub(ILogger log)
    {
        _log = log;
    }

    public int Order => 300;

    public abstract string Vendor { get; }

    public Task<string?> GetCredentialAsync(HttpContext ctx, string vendor, CancellationToken ct = default)
    {
        // A request for any other vendor returns null without logging.
        if (!string.Equals(vendor, Vendor, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult<string?>(null);

        if (!_warned)
        {
            _warned = true;
            _log.LogWarning(
                "Subscription OAuth for vendor '{Vendor}' is enabled in EvnobexAiProxyOptions but no concrete impl is registered. The OAuth stub is returning null and the proxy will fall through to other auth providers. Swap this stub for a real impl when the vendor publishes a third-party OAuth flow.",
                Vendor);
        }
        return Task.FromResult<string?>(null);
    }
}

internal sealed class ClaudeOAuthSubscriptionAuthProvider : OAuthSubscriptionAuthProviderStub
{
    public ClaudeOAuthSubscriptionAuthProvider(ILogger<ClaudeOAuthSubscriptionAuthProvider> log) : base(log) { }
    public override string Vendor => "Claude";
}

internal sealed class OpenAiOAuthSubscriptionAuthProvider : OAuthSubscriptionAuthProviderStub
{
    public OpenAiOAuthSubscriptionAuthProvider(ILogger<OpenAiOAuthSubscriptionAuthProvider> log) : base(log) { }
    public override string Vendor => "OpenAI";
}

internal sealed class GeminiOAuthSubscriptionAuthProvider : OAuthSubscriptionAuthProviderStub
{
    public GeminiOAuthSubscriptionAuthProvider(ILogger<GeminiOAuthSubscriptionAuthProvider> log) : base(log) { }
    public override string Vendor => "Gemini";
}

/// <summary>
/// Looks up the per-vendor key the caller pasted, as stored on the encrypted
/// HttpOnly cookie. Order 100 — tried before a server-owned key.
/// </summary>
internal sealed class PastedKeySubscriptionAuthProvider : ISubscriptionAuthProvider
{
    private readonly IEvnobexAiAuthResolver _resolver;

    public PastedKeySubscriptionAuthProvider(IEvnobexAiAuthResolver resolver)
    {
        _resolver = resolver;
    }

    public int Order => 100;
    /// <summary>
    /// Null Vendor means this provider answers for every vendor name it is asked about.
    /// </summary>
    public string? Vendor => null; // serves multiple vendors

    public async Task<string?> GetCredentialAsync(HttpContext ctx, string vendor, CancellationToken ct = default)
    {
        var keys = await _resolver.ReadAsync(ctx);
        // A stored blank or whitespace key counts as absent, letting the next provider by Order
        // supply one.
        return keys.TryGetValue(vendor, out var key) && !string.IsNullOrWhiteSpace(key) ? key : null;
    }
}

/// <summary>
/// Reads the host's <see cref="EvnobexAiProxyOptions.ServerOwnedKeys"/> dictionary.
/// Order 200 — tried after the pasted key.
/// </summary>
internal sealed class ServerOwnedKeySubscriptionAuthProvider : ISubscriptionAuthProvider
{
    private readonly EvnobexAiProxyOptions _options;

    public ServerOwnedKeySubscriptionAuthProvider(IOptions<EvnobexAiProxyOptions> options)
    {
        _options = options.Value;
    }

    public int Order => 200;
    public string? Vendor => null;

    public Task<string?> GetCredentialAsync(HttpContext ctx, string vendor, CancellationToken ct = default)
    {
        // The dictionary comparer is case-insensitive by default, but a host that replaces
        // ServerOwnedKeys with its own dictionary sets its own comparer.
        if (_options.ServerOwnedKeys.TryGetValue(vendor, out var key)
            && !string.IsNullOrWhiteSpace(key))
        {
            return Task.FromResult<string?>(key);
        }
        return Task.FromResult<string?>(null);
    }
}
