/*
 * Tests for the OpenAI provider's registration and clients. Provider builds a container whose
 * every factory-made HttpClient goes through FakeOpenAi. The tests then check the URL path, the
 * key and the JSON body that each client sends, and how each failure is mapped to an AiErrorKind.
 * Other tests check service registration without sending requests, and one test uses real sockets
 * to produce a transport error.
 */
using System.Net;
using Evnobex.Ai.Abstractions;
using Evnobex.Ai.OpenAi;
using Evnobex.Ai.Proxy;
using Microsoft.Extensions.DependencyInjection;

namespace Evnobex.Ai.Tests;

public class OpenAiClientTests
{
    private static ServiceProvider Provider(FakeOpenAi openAi)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // The handler applies to every client the HttpClient factory creates, so no request leaves
        // the process.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(openAi.Handler));
        services.AddEvnobexAiOpenAi(o =>
        {
            o.ApiKey = "sk-configured";
            // Unlike the default, this BaseUrl ends in a slash. The exact path checks below
            // therefore also prove that the client joins the base and the route without doubling
            // the slash.
            o.BaseUrl = "http://openai.test/v1/";
        });
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Registered_clients_call_the_rest_api_with_the_configured_key_and_models()
    {
        var openAi = new FakeOpenAi();
        await using var sp = Provider(openAi);
        // The clients are registered as scoped, so they are resolved from a scope.
        using var scope = sp.CreateScope();

        // Only Temperature is given here. The body checks below show that a set option is sent and
        // an unset MaxTokens is left out.
        var text = await scope.ServiceProvider.GetRequiredService<ITextAiClient>().GenerateAsync("hello", new AiCallOptions(Temperature: 0.5));
        // This call's ApiKey and Model override the configured key and the default vision model.
        // The Authorization and model checks below confirm this.
        var vision = await scope.ServiceProvider.GetRequiredService<IVisionAiClient>()
            .DescribeAsync(FakeOpenAi.Png, "image/png", "describe", new AiCallOptions(ApiKey: "sk-call", Model: "gpt-4.1"));
        var image = await scope.ServiceProvider.GetRequiredService<IImageGenAiClient>().GenerateAsync("a cat");

        Assert.Equal("echo: hello", text.Value);
        Assert.True(vision.IsSuccess);
        Assert.Equal(FakeOpenAi.Png, image.Value!.Bytes);
        Assert.Equal("image/png", image.Value.MimeType);

        // The calls were awaited one after another, so Calls holds them in order: text, vision,
        // image.
        var (textCall, visionCall, imageCall) = (openAi.Calls[0], openAi.Calls[1], openAi.Calls[2]);
        Assert.Equal(("/v1/chat/completions", "Bearer sk-configured"), (textCall.Path, textCall.Authorization));
        // The test never sets a model, so this is the TextModel default from OpenAiOptions.
        Assert.Equal("gpt-4o-mini", textCall.Body.GetProperty("model").GetString());
        Assert.Equal(0.5, textCall.Body.GetProperty("temperature").GetDouble());
        Assert.False(textCall.Body.TryGetProperty("max_completion_tokens", out _));

        Assert.Equal("Bearer sk-call", visionCall.Authorization);
        Assert.Equal("gpt-4.1", visionCall.Body.GetProperty("model").GetString());
        var parts = visionCall.Body.GetProperty("messages")[0].GetProperty("content");
        Assert.Equal("describe", parts[0].GetProperty("text").GetString());
        // The image is sent inline as a data URL built from the MIME type and the base64 of the
        // bytes.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(FakeOpenAi.Png), parts[1].GetProperty("image_url").GetProperty("url").GetString());

        Assert.Equal("/v1/images/generations", imageCall.Path);
        Assert.Equal("gpt-image-1", imageCall.Body.GetProperty("model").GetString());
        Assert.Equal("a cat", imageCall.Body.GetProperty("prompt").GetString());
    }

    [Fact]
    public void The_proxy_replaces_the_real_clients_whichever_is_added_first()
    {
        // Single throws when a service has two registrations. Passing it shows that the proxy
        // replaced the real client rather than being added beside it.
        static string Registered<T>(IServiceCollection services) => services.Single(d => d.ServiceType == typeof(T)).ImplementationType!.Name;

        var real = new ServiceCollection().AddEvnobexAiOpenAi();
        var proxyAfter = new ServiceCollection().AddEvnobexAiOpenAi().AddEvnobexAiProxy();
        // With the proxy registered first, the TryAddScoped calls in AddEvnobexAiOpenAi find each
        // service already present and add nothing.
        var proxyBefore = new ServiceCollection().AddEvnobexAiProxy().AddEvnobexAiOpenAi();

        Assert.Equal("OpenAiTextClient", Registered<ITextAiClient>(real));
        foreach (var services in new[] { proxyAfter, proxyBefore })
        {
            Assert.Equal("ProxyTextAiClient", Registered<ITextAiClient>(services));
            Assert.Equal("ProxyVisionAiClient", Registered<IVisionAiClient>(services));
            Assert.Equal("ProxyImageGenAiClient", Registered<IImageGenAiClient>(services));
        }
    }

    /// <summary>
    /// Each row makes every request get one status and body. A 403 with no body still maps to
    /// Unauthorized and falls back to a status message. A 200 whose finish_reason is content_filter
    /// also counts as a failure. Assert.Contains lets the message carry extra text.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":{"message":"Incorrect API key"}}""", AiErrorKind.Unauthorized, "Incorrect API key")]
    [InlineData(HttpStatusCode.Forbidden, "", AiErrorKind.Unauthorized, "OpenAI returned status 403.")]
    [InlineData(HttpStatusCode.TooManyRequests, """{"error":{"message":"Slow down"}}""", AiErrorKind.RateLimited, "Slow down")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":{"message":"Refused","code":"content_policy_violation"}}""", AiErrorKind.ContentFiltered, "Refused")]
    [InlineData(HttpStatusCode.OK, """{"choices":[{"message":{"content":null},"finish_reason":"content_filter"}]}""", AiErrorKind.ContentFiltered, "content filter")]
    [InlineData(HttpStatusCode.InternalServerError, """{"error":{"message":"Boom"}}""", AiErrorKind.Other, "Boom")]
    public async Task Provider_failures_map_to_error_kinds(HttpStatusCode status, string body, AiErrorKind kind, string message)
    {
        var openAi = new FakeOpenAi { Fixed = (status, body) };
        await using var sp = Provider(openAi);

        var result = await sp.CreateScope().ServiceProvider.GetRequiredService<ITextAiClient>().GenerateAsync("x");

        Assert.False(result.IsSuccess);
        Assert.Equal(kind, result.ErrorKind);
        Assert.Contains(message, result.Message);
    }

    [Fact]
    public async Task A_transport_failure_is_a_network_error()
    {
        // No fake handler is configured, so the request goes out through a real socket.
        var services = new ServiceCollection();
        services.AddLogging();
        // Nothing listens on port 9 of this machine.
        services.AddEvnobexAiOpenAi(o => { o.ApiKey = "k"; o.BaseUrl = "http://127.0.0.1:9/v1"; });
        await using var sp = services.BuildServiceProvider();

        var result = await sp.CreateScope().ServiceProvider.GetRequiredService<IImageGenAiClient>().GenerateAsync("x");

        Assert.Equal(AiErrorKind.NetworkError, result.ErrorKind);
    }
}
