/*
 * Starts a real loopback host wired as an app wires it, with OpenAI's outbound HTTP answered by a
 * fake handler. The tests then drive the proxy's session-key, status, text, vision, image,
 * model-list and fetch-url endpoints over HTTP. ProxyHost owns the server, a client that keeps
 * cookies and the fake. A cookie set by one request therefore goes out with later ones, and the
 * fake's Calls list holds every provider request in order. Each test starts its own host and
 * disposes it at the end.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Evnobex.Ai.OpenAi;
using Evnobex.Ai.Proxy;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Evnobex.Ai.Tests;

/// <summary>
/// The proxy endpoints on a real host, joined as an app joins them: AddEvnobexAiOpenAi,
/// AddEvnobexAiProxy and MapEvnobexAiProxy, with OpenAI's HTTP answered by <see cref="FakeOpenAi"/>.
/// </summary>
public class ProxyEndpointTests
{
    /// <summary>
    /// Shared with the proxy client tests, which post through Http and read OpenAi.Calls.
    /// </summary>
    internal sealed class ProxyHost : IAsyncDisposable
    {
        public required LoopbackServer Server { get; init; }
        public required HttpClient Http { get; init; }
        public required FakeOpenAi OpenAi { get; init; }

        public static async Task<ProxyHost> StartAsync(Action<EvnobexAiProxyOptions>? configure = null)
        {
            var openAi = new FakeOpenAi();
            var server = await LoopbackServer.StartAsync(services =>
            {
                // Every factory-built HttpClient gets the fake's handler as its primary handler,
                // so provider calls stay in the process and reach the fake at the test base URL.
                services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(openAi.Handler));
                services.AddEvnobexAiOpenAi(o => o.BaseUrl = "http://openai.test/v1");
                services.AddEvnobexAiProxy(configure);
            }, app => app.MapEvnobexAiProxy());
            // The cookie container keeps the auth cookie from a session-key response and sends it
            // with later requests on this client.
            var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
            {
                BaseAddress = new Uri(server.BaseUrl),
            };
            // Origin matches the host's own URL so the same-origin check passes. The cross-origin
            // refusal case replaces it.
            http.DefaultRequestHeaders.Add("Origin", server.BaseUrl);
            return new ProxyHost { Server = server, Http = http, OpenAi = openAi };
        }

        public async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string path, object body)
        {
            using var response = await Http.PostAsJsonAsync("/api/evnobex-ai" + path, body);
            // The body is read as JSON even on error statuses, because the refusal tests inspect
            // errorMessage and anyActive there.
            return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
        }

        public async Task<JsonElement> GetAsync(string path)
            => await Http.GetFromJsonAsync<JsonElement>("/api/evnobex-ai" + path);

        public async ValueTask DisposeAsync()
        {
            // The client is disposed before the server it talks to.
            Http.Dispose();
            await Server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Pasted_key_becomes_an_httponly_cookie_that_activates_the_vendor()
    {
        await using var host = await ProxyHost.StartAsync();

        // The key carries a leading space, a zero-width space and a trailing newline, which the
        // server must strip before use.
        using var response = await host.Http.PostAsJsonAsync("/api/evnobex-ai/auth/session-key", new { vendor = "OpenAI", apiKey = " sk-pasted\u200B\n" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var cookie = Assert.Single(response.Headers.GetValues("Set-Cookie"));
        Assert.StartsWith("evnobex-ai-auth=", cookie);
        Assert.Contains("httponly", cookie, StringComparison.OrdinalIgnoreCase);
        // The cookie value must not contain the raw key.
        Assert.DoesNotContain("sk-pasted", cookie);
        Assert.True((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("anyActive").GetBoolean());

        var status = await host.GetAsync("/auth/status");
        Assert.True(status.GetProperty("anyActive").GetBoolean());
        Assert.Equal("OpenAI", status.GetProperty("activeVendors")[0].GetString());
        Assert.Equal("OpenAI", status.GetProperty("defaultTextVendor").GetString());
        Assert.Equal("OpenAI", status.GetProperty("defaultVisionVendor").GetString());
        Assert.Equal("OpenAI", status.GetProperty("defaultImageVendor").GetString());

        // The cleaned key is what reaches the provider.
        var (_, text) = await host.PostAsync("/text", new { prompt = "hi" });
        Assert.True(text.GetProperty("ok").GetBoolean());
        // Exactly one provider request is made, and it is authorised with the cleaned key.
        Assert.Equal("Bearer sk-pasted", host.OpenAi.Calls.Single().Authorization);
    }

    /// <summary>
    /// Each row gives a case name, an options change, the request body, an Origin override or null,
    /// the expected status, and a substring of errorMessage. In the allowlist row, adding only
    /// Claude leaves OpenAI outside the allowlist.
    /// </summary>
    public static TheoryData<string, Action<EvnobexAiProxyOptions>?, object, string?, HttpStatusCode, string> Refusals => new()
    {
        { "cross-origin", null, new { vendor = "OpenAI", apiKey = "k" }, "http://evil.example", HttpStatusCode.Forbidden, "Cross-origin" },
        { "demo mode", o => o.DemoMode = true, new { vendor = "OpenAI", apiKey = "k" }, null, HttpStatusCode.Forbidden, "public demo" },
        { "paste disabled", o => o.AllowPastedKey = false, new { vendor = "OpenAI", apiKey = "k" }, null, HttpStatusCode.BadRequest, "disabled" },
        { "blank vendor", null, new { vendor = " ", apiKey = "k" }, null, HttpStatusCode.BadRequest, "required" },
        { "blank key", null, new { vendor = "OpenAI", apiKey = "" }, null, HttpStatusCode.BadRequest, "required" },
        { "not allowlisted", o => o.AllowedVendors.Add("Claude"), new { vendor = "OpenAI", apiKey = "k" }, null, HttpStatusCode.BadRequest, "allowlist" },
        { "no factory", null, new { vendor = "Claude", apiKey = "k" }, null, HttpStatusCode.BadRequest, "No registered factory" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task Key_activation_is_refused(string _, Action<EvnobexAiProxyOptions>? configure, object body, string? origin, HttpStatusCode expected, string message)
    {
        await using var host = await ProxyHost.StartAsync(configure);
        // Only the cross-origin row swaps the Origin header. The other rows keep the same-origin
        // default.
        if (origin is not null)
        {
            host.Http.DefaultRequestHeaders.Remove("Origin");
            host.Http.DefaultRequestHeaders.Add("Origin", origin);
        }

        using var response = await host.Http.PostAsJsonAsync("/api/evnobex-ai/auth/session-key", body);

        Assert.Equal(expected, response.StatusCode);
        // A refusal never sets a cookie and always reports no active vendor.
        Assert.False(response.Headers.Contains("Set-Cookie"));
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(json.GetProperty("anyActive").GetBoolean());
        Assert.Contains(message, json.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Auth_chain_takes_the_pasted_key_before_the_server_owned_one_and_the_oauth_stub_falls_through()
    {
        await using var host = await ProxyHost.StartAsync(o =>
        {
            o.ServerOwnedKeys["OpenAI"] = "sk-server";
            o.EnabledOAuthProviders["OpenAI"] = true;
        });

        // With a server-owned key, OpenAI is active before any paste, even though the OAuth
        // provider is enabled for it.
        Assert.Equal("OpenAI", (await host.GetAsync("/auth/status")).GetProperty("activeVendors")[0].GetString());
        await host.PostAsync("/text", new { prompt = "one" });
        await host.PostAsync("/auth/session-key", new { vendor = "OpenAI", apiKey = "sk-pasted" });
        await host.PostAsync("/text", new { prompt = "two" });

        // The first call uses the server key. Once the pasted key's cookie is set, the second call
        // uses the pasted key.
        Assert.Equal(new[] { "Bearer sk-server", "Bearer sk-pasted" }, host.OpenAi.Calls.Select(c => c.Authorization));
    }

    [Fact]
    public async Task Without_a_key_no_provider_is_active()
    {
        await using var host = await ProxyHost.StartAsync();

        Assert.False((await host.GetAsync("/auth/status")).GetProperty("anyActive").GetBoolean());
        var (_, text) = await host.PostAsync("/text", new { prompt = "hi" });
        Assert.Equal("Unauthorized", text.GetProperty("errorKind").GetString());
        Assert.Equal("No AI provider is active for text.", text.GetProperty("errorMessage").GetString());
        // Without an active vendor the request is refused before anything reaches the provider.
        Assert.Empty(host.OpenAi.Calls);
    }

    [Fact]
    public async Task Text_vision_and_image_are_routed_to_the_provider()
    {
        await using var host = await ProxyHost.StartAsync(o => o.ServerOwnedKeys["OpenAI"] = "sk-server");

        var (_, text) = await host.PostAsync("/text", new { prompt = "hello", model = "gpt-4.1", maxTokens = 20 });
        Assert.Equal("echo: hello", text.GetProperty("text").GetString());
        Assert.Equal("OpenAI", text.GetProperty("vendor").GetString());
        Assert.Equal("gpt-4.1", host.OpenAi.Calls[0].Body.GetProperty("model").GetString());
        // The request's maxTokens reaches the provider as max_completion_tokens.
        Assert.Equal(20, host.OpenAi.Calls[0].Body.GetProperty("max_completion_tokens").GetInt32());

        var png = Convert.ToBase64String(FakeOpenAi.Png);
        var (_, vision) = await host.PostAsync("/vision", new { prompt = "what is it", images = new[] { new { base64 = png, mime = "image/png" } } });
        Assert.True(vision.GetProperty("ok").GetBoolean());
        Assert.Contains("what is it", vision.GetProperty("text").GetString());
        // The fake echoes the vision request's content, so the data URL built from the image's
        // mime type and base64 shows up in the reply text.
        Assert.Contains($"data:image/png;base64,{png}", vision.GetProperty("text").GetString());

        var (_, image) = await host.PostAsync("/image", new { prompt = "a cat" });
        Assert.True(image.GetProperty("ok").GetBoolean());
        Assert.Equal(png, image.GetProperty("images")[0].GetProperty("base64").GetString());
        // No model was given, yet the image request reaches the provider with gpt-image-1. Index 2
        // follows the text and vision calls.
        Assert.Equal("gpt-image-1", host.OpenAi.Calls[2].Body.GetProperty("model").GetString());

        var (_, noImages) = await host.PostAsync("/vision", new { prompt = "x", images = Array.Empty<object>() });
        Assert.Equal("At least one image is required.", noImages.GetProperty("errorMessage").GetString());
        var (_, noPrompt) = await host.PostAsync("/image", new { prompt = "" });
        // An empty prompt is reported in the body as InvalidInput rather than sent on.
        Assert.Equal("InvalidInput", noPrompt.GetProperty("errorKind").GetString());
    }

    [Fact]
    public async Task Models_are_listed_live_filtered_and_then_served_from_the_cache()
    {
        await using var host = await ProxyHost.StartAsync(o => o.ServerOwnedKeys["OpenAI"] = "sk-server");

        var first = await host.GetAsync("/models?vendor=OpenAI&capability=Text");
        // The text listing keeps only the two text models. fromCache is false because this first
        // listing was fetched live.
        Assert.Equal(new[] { "gpt-4o", "o3-mini" }, first.GetProperty("models").EnumerateArray().Select(m => m.GetString()));
        Assert.False(first.GetProperty("fromCache").GetBoolean());

        // A lowercase capability is still accepted and served from the cache, and the provider
        // list was fetched only once.
        var second = await host.GetAsync("/models?vendor=OpenAI&capability=text");
        Assert.True(second.GetProperty("fromCache").GetBoolean());
        Assert.Single(host.OpenAi.Calls);

        var images = await host.GetAsync("/models?vendor=OpenAI&capability=ImageGeneration");
        Assert.Equal(new[] { "dall-e-3", "gpt-image-1" }, images.GetProperty("models").EnumerateArray().Select(m => m.GetString()));

        // An unknown capability name yields an error message rather than a list.
        var invalid = await host.GetAsync("/models?vendor=OpenAI&capability=Audio");
        Assert.Equal("Invalid vendor or capability.", invalid.GetProperty("errorMessage").GetString());
    }

    /// <summary>
    /// Each row pairs a URL with a substring of the failure reason it must produce.
    /// </summary>
    [Theory]
    [InlineData("", "URL is required.")]
    [InlineData("http://localhost:5000/", "Loopback host is not allowed.")]
    [InlineData("http://127.0.0.1/", "blocked address range")]
    [InlineData("http://192.168.1.10/", "blocked address range")]
    [InlineData("ftp://example.com/", "Scheme 'ftp' is not allowed")]
    [InlineData("http://printer.local/", "Internal-network host")]
    public async Task Fetch_url_refuses_unsafe_targets(string url, string reason)
    {
        await using var host = await ProxyHost.StartAsync();

        var (status, body) = await host.PostAsync("/tools/fetch-url", new { url });

        // A refused target comes back as HTTP 200 with success false and a failure text, not as an
        // error status.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Contains(reason, body.GetProperty("failure").GetString());
    }
}
