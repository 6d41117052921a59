/*
 * Exposes the AI proxy as a set of minimal-API routes in which every handler receives its services
 * by parameter injection and keeps no state between requests. State-changing POST routes turn off
 * antiforgery and instead check Origin or Referer against the Host header through
 * IsSameOriginRequest. Each invocation handler validates its body, asks PickFactoryAsync for the
 * first factory that has the needed capability, passes the allowlist and has a credential, then
 * builds a client from that factory and key. Failures usually come back as HTTP 200 with a failure
 * payload; only the cross-origin and activation checks use 403 or 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evnobex.Ai.Abstractions;
using Evnobex.Ai.Proxy.Tools;
using Evnobex.Components.Tools.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evnobex.Ai.Proxy;

/// <summary>
/// <see cref="IEndpointRouteBuilder"/> extension that wires the host's
/// EVNOBEX AI Platform HTTP surface from one RCL. Maps the key activator, status,
/// live model discovery, text/vision/image routes and the URL fetch tool.
/// Resolves <see cref="IEvnobexAiAuthResolver"/>; registers nothing on its own.
/// </summary>
public static class EvnobexAiProxyEndpointExtensions
{
    /// <summary>
    /// Map the key activator, status, live discovery, AI invocation and URL fetch
    /// routes onto the <c>/api/evnobex-ai</c> group of <paramref name="endpoints"/>.
    /// </summary>
    public static IEndpointRouteBuilder MapEvnobexAiProxy(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        var group = endpoints.MapGroup("/api/evnobex-ai");
        // Options are read once, when the routes are mapped, so RequireAuthorize takes effect only
        // when the group is built. GetRequiredService throws here if EvnobexAiProxyOptions was
        // never registered.
        var optionsForAuth = endpoints.ServiceProvider.GetRequiredService<IOptions<EvnobexAiProxyOptions>>().Value;
        if (optionsForAuth.RequireAuthorize)
        {
            // When RequireAuthorize is set, this one call covers every route below, because they
            // are all added to this group.
            group.RequireAuthorization();
        }

        // Core: key activator, status and live model discovery.
        group.MapPost("/auth/session-key", HandleActivateAsync).WithName("EvnobexAi_Auth_SessionKey").DisableAntiforgery();
        // The status and models GETs run no same-origin check; only the POST handlers call
        // IsSameOriginRequest.
        group.MapGet("/auth/status", HandleStatusAsync).WithName("EvnobexAi_Auth_Status");
        group.MapGet("/models", HandleModelsAsync).WithName("EvnobexAi_Models");

        // Antiforgery is disabled on each POST, so the IsSameOriginRequest call at the top of each
        // handler is the cross-site check these routes rely on.
        group.MapPost("/text", HandleTextAsync).WithName("EvnobexAi_Text").DisableAntiforgery();
        group.MapPost("/vision", HandleVisionAsync).WithName("EvnobexAi_Vision").DisableAntiforgery();
        group.MapPost("/image", HandleImageAsync).WithName("EvnobexAi_Image").DisableAntiforgery();

        // Landing page clone: URL fetch tool endpoint.
        group.MapPost("/tools/fetch-url", HandleFetchUrlAsync).WithName("EvnobexAi_Tools_FetchUrl").DisableAntiforgery();

        return endpoints;
    }


    /// <summary>
    /// Validates the activation request in a fixed order (same origin, demo mode, paste allowed,
    /// required fields, allowlist, a matching factory). Only after every check passes does it store
    /// the key through the resolver. It then returns the same status payload as GET /auth/status.
    /// </summary>
    private static async Task<IResult> HandleActivateAsync(
        HttpContext ctx,
        EvnobexAiAuthRequest? body,
        IEvnobexAiAuthResolver resolver,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories,
        ILoggerFactory loggerFactory)
    {
        var log = loggerFactory.CreateLogger("Evnobex.Ai.Proxy.AuthSessionKey");
        var opts = options.Value;

        // CSRF defense for the state-changing activator route.
        if (!IsSameOriginRequest(ctx))
        {
            // Logs the Origin header, or the Referer when Origin is absent, and "(none)" when both
            // are missing.
            log.LogWarning("Rejected cross-origin AI auth attempt from {Origin}", ctx.Request.Headers.Origin.FirstOrDefault() ?? ctx.Request.Headers.Referer.FirstOrDefault() ?? "(none)");
            return Results.Json(
                new EvnobexAiAuthStatusResponse(
                    false, Array.Empty<string>(), null, null, null,
                    "Cross-origin request rejected.", opts.DemoMode),
                statusCode: 403);
        }

        // Pasted keys are never accepted on the public demo: the console
        // detects DemoMode from /auth/status and shows its notice instead of
        // sending one. Custom hosts may keep paste enabled.
        if (opts.DemoMode)
        {
            // Demo mode is checked before AllowPastedKey, so a demo host answers 403 even if
            // pasting is also disabled.
            return Results.Json(
                new EvnobexAiAuthStatusResponse(
                    false,
                    Array.Empty<string>(),
                    null, null, null,
                    "This is a public demo. Pasted API keys are not accepted here — install BlazorPowerTools in your own app and configure your key there.",
                    DemoMode: true),
                statusCode: 403);
        }

        if (!opts.AllowPastedKey)
        {
            return Results.BadRequest(
                new EvnobexAiAuthStatusResponse(
                    false, Array.Empty<string>(), null, null, null,
                    "Pasted-key activation is disabled by host configuration.",
                    false));
        }
        // A body that is missing or fails to deserialize arrives as null and gets the same 400 as
        // a blank vendor or key.
        if (body is null || string.IsNullOrWhiteSpace(body.Vendor) || string.IsNullOrWhiteSpace(body.ApiKey))
        {
            return Results.BadRequest(
                new EvnobexAiAuthStatusResponse(
                    false, Array.Empty<string>(), null, null, null,
                    "Vendor and apiKey are required.", false));
        }
        // An empty AllowedVendors list means every vendor is allowed; the same rule is applied in
        // BuildStatusAsync and PickFactoryAsync.
        if (opts.AllowedVendors.Count > 0 && !opts.AllowedVendors.Contains(body.Vendor))
        {
            return Results.BadRequest(
                new EvnobexAiAuthStatusResponse(
                    false, Array.Empty<string>(), null, null, null,
                    $"Vendor '{body.Vendor}' is not in the host's allowlist.", false));
        }

        // Confirm the vendor has at least one matching factory before we stash
        // the key — otherwise we'd write a cookie for nothing.
        var anyFactory = factories.Any(f =>
            string.Equals(f.ProviderName, body.Vendor, StringComparison.OrdinalIgnoreCase));
        // The factory match ignores case, so a vendor typed as "OpenAI" matches a factory whose
        // ProviderName is "openai".
        if (!anyFactory)
        {
            return Results.BadRequest(
                new EvnobexAiAuthStatusResponse(
                    false, Array.Empty<string>(), null, null, null,
                    $"No registered factory for vendor '{body.Vendor}'.", false));
        }

        // The key is written under body.Vendor exactly as sent, not under the factory's
        // ProviderName spelling.
        await resolver.WriteAsync(ctx, body.Vendor, body.ApiKey);
        log.LogInformation("BYOK key activated for vendor {Vendor}", body.Vendor);

        // The status is built from the same context that the resolver just wrote to. So whether
        // the new vendor already shows as active depends on the auth providers being able to see
        // the value written by WriteAsync.
        var status = await BuildStatusAsync(ctx, resolver, options, factories);
        return Results.Ok(status);
    }

    /// <summary>
    /// Read-only; it carries no same-origin check and returns whatever BuildStatusAsync reports.
    /// </summary>
    private static async Task<IResult> HandleStatusAsync(
        HttpContext ctx,
        IEvnobexAiAuthResolver resolver,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories)
    {
        var status = await BuildStatusAsync(ctx, resolver, options, factories);
        return Results.Ok(status);
    }

    /// <summary>
    /// Works out which vendors have a usable credential and which vendor is the default for each
    /// capability. It asks the subscription auth providers directly for each allowed factory's
    /// provider name.
    /// </summary>
    private static async Task<EvnobexAiAuthStatusResponse> BuildStatusAsync(
        HttpContext ctx,
        IEvnobexAiAuthResolver _,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories)
    {
        var opts = options.Value;
        // Providers are sorted by ascending Order, so a lower Order is asked first for a
        // credential.
        var authProviders = ctx.RequestServices.GetServices<ISubscriptionAuthProvider>()
            .OrderBy(p => p.Order)
            .ToList();

        // One factory per provider name; the last registered one wins.
        var available = new Dictionary<string, IAiClientFactory>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in factories)
        {
            // Factories outside a non-empty allowlist never reach the dictionary, so they can
            // never show up as active or as a default.
            if (opts.AllowedVendors.Count > 0 && !opts.AllowedVendors.Contains(f.ProviderName))
            {
                continue;
            }

            // The indexer overwrites any earlier entry, so with two factories for one provider
            // name the capability flags read below come from the later one.
            available[f.ProviderName] = f;
        }

        var activeVendors = new List<string>();
        foreach (var vendor in available.Keys)
        {
            foreach (var provider in authProviders)
            {
                // A provider whose Vendor is null is asked for every vendor; one with a Vendor set
                // is asked only for that vendor, ignoring case.
                if (provider.Vendor is not null && !string.Equals(provider.Vendor, vendor, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Blank or whitespace credentials count as absent, and the loop moves on to the
                // next provider.
                var key = await provider.GetCredentialAsync(ctx, vendor, ctx.RequestAborted);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    activeVendors.Add(vendor);
                    break;
                }
            }
        }

        // Each default is the first active vendor, in activeVendors order, whose factory supports
        // that capability. For example, with active vendors A (text only) and B (text and vision),
        // text defaults to A, vision to B and image stays null.
        string? defaultText = null, defaultVision = null, defaultImage = null;
        foreach (var vendor in activeVendors)
        {
            var f = available[vendor];
            if (defaultText is null && f.SupportsText)
            {
                defaultText = vendor;
            }

            if (defaultVision is null && f.SupportsVision)
            {
                defaultVision = vendor;
            }

            if (defaultImage is null && f.SupportsImageGen)
            {
                defaultImage = vendor;
            }
        }

        // The response reports authenticated when any vendor at all is active, even if no default
        // was found for a given capability.
        var any = activeVendors.Count > 0;
        return new EvnobexAiAuthStatusResponse(any, activeVendors, defaultText, defaultVision, defaultImage, null, opts.DemoMode);
    }

    /// <summary>
    /// Runs a single text prompt through the chosen vendor's text client. VendorPreference, Model,
    /// MaxTokens and Temperature are passed through without checks; only an empty prompt is
    /// rejected here.
    /// </summary>
    private static async Task<IResult> HandleTextAsync(
        HttpContext ctx,
        EvnobexAiTextRequest? body,
        IEvnobexAiAuthResolver resolver,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories,
        ILoggerFactory loggerFactory)
    {
        var log = loggerFactory.CreateLogger("Evnobex.Ai.Proxy.Text");

        // CSRF defense for state-changing AI invocation routes.
        if (!IsSameOriginRequest(ctx))
        {
            return Results.Json(
                new EvnobexAiTextResponse(false, null, "Unauthorized", "Cross-origin request rejected.", null),
                statusCode: 403);
        }

        if (body is null || string.IsNullOrWhiteSpace(body.Prompt))
        {
            return Results.Ok(new EvnobexAiTextResponse(false, null, "InvalidInput", "Prompt is required.", null));
        }

        // A blank VendorPreference lets any qualifying factory win, and a non-blank one limits the
        // choice to that provider name. If the preferred vendor has no key, the result is the
        // Unauthorized reply below rather than a fallback to another vendor.
        var (factory, apiKey) = await PickFactoryAsync(
            ctx, resolver, options, factories, body.VendorPreference,
            f => f.SupportsText);
        if (factory is null || apiKey is null)
        {
            return Results.Ok(new EvnobexAiTextResponse(false, null, "Unauthorized", "No AI provider is active for text.", null));
        }

        var client = factory.CreateTextClient(apiKey);
        // A factory may return null instead of throwing; this is reported as a Server error, not
        // as an exception.
        if (client is null)
        {
            return Results.Ok(new EvnobexAiTextResponse(false, null, "Server", "Factory could not construct a text client.", null));
        }

        try
        {
            var call = new AiCallOptions(
                ApiKey: null, // factory-owned key, never echo to client
                Model: body.Model,
                MaxTokens: body.MaxTokens,
                Temperature: body.Temperature);
            var result = await client.GenerateAsync(body.Prompt, call, ctx.RequestAborted);
            // Client-side failures keep their ErrorKind name and message and also name the
            // provider. Thrown exceptions are logged, and the caller gets only a generic message
            // with no provider name.
            return result.IsSuccess
                ? Results.Ok(new EvnobexAiTextResponse(true, result.Value, null, null, factory.ProviderName))
                : Results.Ok(new EvnobexAiTextResponse(false, null, result.ErrorKind.ToString(), result.Message, factory.ProviderName));
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Proxy text call failed");
            return Results.Ok(
                new EvnobexAiTextResponse(false, null, "Server", "An internal error occurred while routing the AI request.", null));
        }
    }

    /// <summary>
    /// Follows the same flow as the text route but needs at least one image. It answers with the
    /// text response shape, because the vision result is a description.
    /// </summary>
    private static async Task<IResult> HandleVisionAsync(
        HttpContext ctx,
        EvnobexAiVisionRequest? body,
        IEvnobexAiAuthResolver resolver,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories,
        ILoggerFactory loggerFactory)
    {
        var log = loggerFactory.CreateLogger("Evnobex.Ai.Proxy.Vision");

        if (!IsSameOriginRequest(ctx))
        {
            return Results.Json(
                new EvnobexAiTextResponse(false, null, "Unauthorized", "Cross-origin request rejected.", null),
                statusCode: 403);
        }

        if (body is null || string.IsNullOrWhiteSpace(body.Prompt))
        {
            return Results.Ok(new EvnobexAiTextResponse(false, null, "InvalidInput", "Prompt is required.", null));
        }
        // Image checks run before PickFactoryAsync, so a request without images never looks up a
        // credential.
        if (body.Images is null || body.Images.Count == 0)
        {
            return Results.Ok(new EvnobexAiTextResponse(false, null, "InvalidInput", "At least one image is required.", null));
        }

        var (factory, apiKey) = await PickFactoryAsync(
            ctx, resolver, options, factories, body.VendorPreference,
            f => f.SupportsVision);
        if (factory is null || apiKey is null)
        {
            return Results.Ok(new EvnobexAiTextResponse(false, null, "Unauthorized", "No AI provider is active for vision.", null));
        }

        var client = factory.CreateVisionClient(apiKey);
        if (client is null)
        {
            return Results.Ok(new EvnobexAiTextResponse(false, null, "Server", "Factory could not construct a vision client.", null));
        }

        try
        {
            // Every image is decoded before the client is called. A bad Base64 string throws
            // FormatException, which the catch below turns into a Server error for the whole
            // request.
            var imgs = new List<(ReadOnlyMemory<byte> Bytes, string Mime)>(body.Images!.Count);
            foreach (var i in body.Images!)
            {
                imgs.Add((Convert.FromBase64String(i.Base64), i.Mime));
            }

            var call = new AiCallOptions(
                ApiKey: null,
                Model: body.Model,
                MaxTokens: body.MaxTokens,
                Temperature: body.Temperature);
            // All images go to the client in one call, in request order, each paired with the Mime
            // string it was sent with.
            var result = await client.DescribeManyAsync(imgs, body.Prompt, call, ctx.RequestAborted);
            return result.IsSuccess
                ? Results.Ok(new EvnobexAiTextResponse(true, result.Value, null, null, factory.ProviderName))
                : Results.Ok(new EvnobexAiTextResponse(false, null, result.ErrorKind.ToString(), result.Message, factory.ProviderName));
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Proxy vision call failed");
            return Results.Ok(new EvnobexAiTextResponse(false, null, "Server", "An internal error occurred while routing the AI request.", null));
        }
    }

    /// <summary>
    /// Generates one image and returns it to the caller as Base64 inside the vision-image record.
    /// </summary>
    private static async Task<IResult> HandleImageAsync(
        HttpContext ctx,
        EvnobexAiImageRequest? body,
        IEvnobexAiAuthResolver resolver,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories,
        ILoggerFactory loggerFactory)
    {
        var log = loggerFactory.CreateLogger("Evnobex.Ai.Proxy.Image");

        if (!IsSameOriginRequest(ctx))
        {
            return Results.Json(
                new EvnobexAiImageResponse(false, null, "Unauthorized", "Cross-origin request rejected.", null),
                statusCode: 403);
        }

        if (body is null || string.IsNullOrWhiteSpace(body.Prompt))
        {
            return Results.Ok(new EvnobexAiImageResponse(false, null, "InvalidInput", "Prompt is required.", null));
        }

        var (factory, apiKey) = await PickFactoryAsync(
            ctx, resolver, options, factories, body.VendorPreference,
            f => f.SupportsImageGen);
        if (factory is null || apiKey is null)
        {
            return Results.Ok(new EvnobexAiImageResponse(false, null, "Unauthorized", "No AI provider is active for image generation.", null));
        }

        var client = factory.CreateImageGenClient(apiKey);
        if (client is null)
        {
            return Results.Ok(new EvnobexAiImageResponse(false, null, "Server", "Factory could not construct an image client.", null));
        }

        try
        {
            // Token and temperature limits are not sent for image generation; only the model
            // choice is forwarded.
            var call = new AiCallOptions(
                ApiKey: null,
                Model: body.Model,
                MaxTokens: null,
                Temperature: null);
            var result = await client.GenerateAsync(body.Prompt, call, ctx.RequestAborted);
            // A success that carries a null Value is treated as a failure and answered with
            // whatever ErrorKind and Message the result holds.
            if (!result.IsSuccess || result.Value is null)
            {
                return Results.Ok(new EvnobexAiImageResponse(false, null, result.ErrorKind.ToString(), result.Message, factory.ProviderName));
            }

            // The bytes are Base64-encoded so the image can travel in JSON; the one-element array
            // keeps the response shape able to hold several images.
            var img = new EvnobexAiVisionImage(Convert.ToBase64String(result.Value.Bytes), result.Value.MimeType);
            return Results.Ok(new EvnobexAiImageResponse(true, new[] { img }, null, null, factory.ProviderName));
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Proxy image call failed");
            return Results.Ok(new EvnobexAiImageResponse(false, null, "Server", "An internal error occurred while routing the AI request.", null));
        }
    }

    /// <summary>
    /// Lists live model ids for a vendor and capability, with results cached per provider name and
    /// capability. Vendor and capability are simple string parameters with no matching route
    /// segment, so they bind from the query string.
    /// </summary>
    private static async Task<IResult> HandleModelsAsync(
        HttpContext ctx,
        IEvnobexAiAuthResolver resolver,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories,
        IMemoryCache cache,
        ILoggerFactory loggerFactory,
        string vendor,
        string capability)
    {
        var log = loggerFactory.CreateLogger("Evnobex.Ai.Proxy.Models");

        // Capability parsing ignores case, so "vision" and "Vision" both work. A blank vendor or
        // an unknown capability is answered before any credential lookup.
        if (string.IsNullOrWhiteSpace(vendor) || !Enum.TryParse<AiCapability>(capability, ignoreCase: true, out var cap))
        {
            return Results.Ok(new EvnobexAiModelsResponse(false, vendor, capability, Array.Empty<string>(), false, "Invalid vendor or capability."));
        }

        // Passing the vendor as the preference limits the lookup to that vendor. Any capability
        // other than Vision or ImageGeneration is checked against text support.
        var (factory, apiKey) = await PickFactoryAsync(
            ctx, resolver, options, factories, vendor,
            f => cap switch
            {
                AiCapability.Vision => f.SupportsVision,
                AiCapability.ImageGeneration => f.SupportsImageGen,
                _ => f.SupportsText,
            });
        if (factory is null || apiKey is null)
        {
            return Results.Ok(new EvnobexAiModelsResponse(false, vendor, capability, Array.Empty<string>(), false, "No active key for this vendor."));
        }

        // The cache key holds the provider name and capability but not the API key. Any caller
        // with an active key for that provider therefore gets the same cached list for up to an
        // hour.
        var cacheKey = $"evnobex.ai.models::{factory.ProviderName}::{cap}";
        // The fifth response argument, true here and false below, records whether the list came
        // from the cache.
        if (cache.TryGetValue(cacheKey, out List<string>? cached) && cached is not null)
        {
            return Results.Ok(new EvnobexAiModelsResponse(true, factory.ProviderName, cap.ToString(), cached, true, null));
        }

        try
        {
            // The linked source ends the lookup when the client disconnects or after 8 seconds,
            // whichever comes first; a timeout surfaces as an exception in the catch below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            var ids = (await factory.ListModelsAsync(apiKey, cap, cts.Token)).ToList();
            // Only successful lookups are cached, so a failure or a timeout is retried on the next
            // request.
            cache.Set(cacheKey, ids, TimeSpan.FromHours(1));
            return Results.Ok(new EvnobexAiModelsResponse(true, factory.ProviderName, cap.ToString(), ids, false, null));
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Live model discovery failed for {Vendor}/{Capability}", factory.ProviderName, cap);
            // Discovery failures are reported as a failed response with an empty list and logged
            // only as a warning.
            return Results.Ok(new EvnobexAiModelsResponse(false, factory.ProviderName, cap.ToString(), Array.Empty<string>(), false, "Could not fetch live model list."));
        }
    }

    // Landing page clone URL fetch tool endpoint.
    private static async Task<IResult> HandleFetchUrlAsync(
        HttpContext ctx,
        EvnobexAiFetchUrlRequest? body,
        ILoggerFactory loggerFactory)
    {
        // This route requires no AI credential; it only checks origin and URL and then hands off
        // to UrlContentExtractor.
        var log = loggerFactory.CreateLogger("Evnobex.Ai.Proxy.Tools.FetchUrl");

        if (!IsSameOriginRequest(ctx))
        {
            return Results.Json(
                LandingPageCloneFetchResult.Fail("Cross-origin request rejected."),
                statusCode: 403);
        }

        // Only emptiness is checked here; parsing and validating the URL are left to
        // UrlContentExtractor.
        if (body is null || string.IsNullOrWhiteSpace(body.Url))
        {
            return Results.Ok(LandingPageCloneFetchResult.Fail("URL is required."));
        }

        try
        {
            // The fetch is cancelled when the client disconnects or after 15 seconds; either way
            // it lands in the catch and returns the generic failure.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var result = await UrlContentExtractor.FetchAndExtractAsync(body.Url, cts.Token);
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "URL fetch failed for {Url}", body.Url);
            return Results.Ok(LandingPageCloneFetchResult.Fail("An internal error occurred while fetching the URL."));
        }
    }

    /// <summary>
    /// CSRF defense: require the Origin header to match the host, falling back to Referer.
    /// </summary>
    private static bool IsSameOriginRequest(HttpContext ctx)
    {
        // Worked case: a Host header with port 8443 and an Origin on port 8443 with the same host,
        // in any case, passes. A Host with no port and an https Origin with no explicit port also
        // passes, through the default-port rule below.
        var request = ctx.Request;
        // With no Host header there is nothing to compare against, so the request is rejected.
        if (string.IsNullOrEmpty(request.Host.Value))
        {
            return false;
        }

        var origin = request.Headers.Origin.FirstOrDefault();
        if (!string.IsNullOrEmpty(origin))
        {
            // Once an Origin header is present it decides the result alone: if it cannot be
            // parsed, for example the literal "null", the request is rejected and Referer is never
            // read.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri))
            {
                return false;
            }

            if (!string.Equals(originUri.Host, request.Host.Host, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Host.Port is null when the Host header has no port, while originUri.Port is the
            // scheme default when the Origin has none. An exact match therefore needs an explicit
            // port on both sides.
            if (originUri.Port == request.Host.Port)
            {
                return true;
            }

            // Host header without a port: accept an origin on its default port.
            return request.Host.Port is null && (originUri.Port < 1 || originUri.IsDefaultPort);
        }

        // The Referer fallback compares only the host name and ignores scheme and port.
        var referer = request.Headers.Referer.FirstOrDefault();
        if (!string.IsNullOrEmpty(referer) && Uri.TryCreate(referer, UriKind.Absolute, out var refUri))
        {
            return string.Equals(refUri.Host, request.Host.Host, StringComparison.OrdinalIgnoreCase);
        }

        // A request that sends neither Origin nor a parseable Referer is treated as cross-origin.
        return false;
    }

    /// <summary>
    /// Returns the first factory, in registration order, that has the needed capability, passes the
    /// allowlist and the vendor preference, and has a non-blank credential from some auth provider.
    /// Returns (null, null) when none qualifies.
    /// </summary>
    private static async Task<(IAiClientFactory? Factory, string? ApiKey)> PickFactoryAsync(
        HttpContext ctx,
        IEvnobexAiAuthResolver _,
        IOptions<EvnobexAiProxyOptions> options,
        IEnumerable<IAiClientFactory> factories,
        string? vendorPreference,
        Func<IAiClientFactory, bool> need)
    {
        var opts = options.Value;
        // The providers are resolved and sorted again on every call, in the same ascending Order
        // as BuildStatusAsync, so both methods try providers in the same sequence.
        var authProviders = ctx.RequestServices.GetServices<ISubscriptionAuthProvider>()
            .OrderBy(p => p.Order)
            .ToList();

        // Unlike BuildStatusAsync, duplicate provider names are not merged here. The first
        // registered factory that qualifies wins, and a later one is tried only if the earlier one
        // gets no key.
        foreach (var f in factories)
        {
            if (!need(f))
            {
                continue;
            }

            if (opts.AllowedVendors.Count > 0 && !opts.AllowedVendors.Contains(f.ProviderName))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(vendorPreference)
                && !f.ProviderName.Equals(vendorPreference, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach (var provider in authProviders)
            {
                if (provider.Vendor is not null && !string.Equals(provider.Vendor, f.ProviderName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Credentials are looked up by the factory's ProviderName, and the first non-blank
                // key ends the whole search.
                var key = await provider.GetCredentialAsync(ctx, f.ProviderName, ctx.RequestAborted);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    return (f, key);
                }
            }
        }

        // Both parts are null together, yet callers check each of them before using the factory or
        // the key.
        return (null, null);
    }
}
