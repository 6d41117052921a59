using Evnobex.Ai.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Evnobex.Ai.Proxy;

/// <summary>
/// <see cref="IServiceCollection"/> extension that wires up the server-side
/// pieces of EVNOBEX.AI.Proxy: the marker, the <see cref="EvnobexAiProxyOptions"/>,
/// the data protection, the memory cache, the auth providers, and the
/// three proxy client overrides. <c>/api/evnobex-ai/*</c> endpoint registration is
/// done by the host so hosts control URL prefixes and
/// <c>RequireAuthorization</c> placement directly.
/// </summary>
public static class EvnobexAiProxyServiceCollectionExtensions
{
    /// <summary>
    /// Register the EVNOBEX AI proxy host services. Returns the same
    /// <see cref="IServiceCollection"/> so callers can keep chaining.
    /// </summary>
    public static IServiceCollection AddEvnobexAiProxy(
        this IServiceCollection services,
        Action<EvnobexAiProxyOptions>? configure = null)
    {
        // Options are built once here from configure and registered as a fixed instance, so later
        // changes to configuration are not seen.
        ArgumentNullException.ThrowIfNull(services);

        var opts = new EvnobexAiProxyOptions();
        configure?.Invoke(opts);

        services.AddSingleton<IOptions<EvnobexAiProxyOptions>>(Options.Create(opts));
        services.AddDataProtection();
        services.AddMemoryCache();

        // Auth-provider chain.
        // Order 100 = pasted key in cookie.
        // Order 200 = server-owned config key.
        // Order 300 = OAuth subscription providers — one stub per EnabledOAuthProviders
        // entry set to true.
        services.TryAddScoped<IEvnobexAiAuthResolver, SessionCookieAuthResolver>();
        // These providers are registered in any order; Order 100 and 200 are what rank them, so a
        // consumer must sort by Order rather than rely on registration order.
        services.AddScoped<ISubscriptionAuthProvider, PastedKeySubscriptionAuthProvider>();
        services.AddScoped<ISubscriptionAuthProvider, ServerOwnedKeySubscriptionAuthProvider>();

        // Only the exact keys Claude, OpenAI and Gemini are checked, case-insensitively through
        // the dictionary comparer; any other vendor name in EnabledOAuthProviders has no effect.
        if (opts.EnabledOAuthProviders.TryGetValue("Claude", out var claudeOn) && claudeOn)
            services.AddScoped<ISubscriptionAuthProvider, ClaudeOAuthSubscriptionAuthProvider>();
        if (opts.EnabledOAuthProviders.TryGetValue("OpenAI", out var openAiOn) && openAiOn)
            services.AddScoped<ISubscriptionAuthProvider, OpenAiOAuthSubscriptionAuthProvider>();
        if (opts.EnabledOAuthProviders.TryGetValue("Gemini", out var geminiOn) && geminiOn)
            services.AddScoped<ISubscriptionAuthProvider, GeminiOAuthSubscriptionAuthProvider>();

        // Marker so EvnobexAiProvider knows proxy mode is in effect.
        services.AddSingleton<IEvnobexAiProxyMarker, EvnobexAiProxyMarker>();

        // Text, vision and image-gen swap to a proxy variant.
        services.RemoveAll<ITextAiClient>();
        // RemoveAll runs before the Add calls so a real client registered earlier cannot win
        // resolution over the proxy client.
        services.RemoveAll<IVisionAiClient>();
        services.RemoveAll<IImageGenAiClient>();

        services.AddScoped<ITextAiClient, ProxyTextAiClient>();
        services.AddScoped<IVisionAiClient, ProxyVisionAiClient>();
        services.AddScoped<IImageGenAiClient, ProxyImageGenAiClient>();

        return services;
    }
}
