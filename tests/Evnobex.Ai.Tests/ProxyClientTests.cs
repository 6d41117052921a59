/*
 * Runs the three proxy clients against a test double that plays both the JS runtime and the
 * imported module. The double answers the import call with itself and turns every other module
 * call into an HTTP POST to a real proxy host. The test then checks the imported module path, each
 * client's result, and what the fake OpenAI provider received.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Evnobex.Ai.Abstractions;
using Evnobex.Ai.Proxy;
using Microsoft.JSInterop;

namespace Evnobex.Ai.Tests;

/// <summary>
/// The proxy clients with their JS module played by the test: each call posts the request
/// record, serialised as the interop does, to the endpoint of a real proxy host.
/// </summary>
public class ProxyClientTests
{
    /// <summary>
    /// Implementing both interfaces lets the client's import call return this same object, so later
    /// module calls land in the same InvokeAsync.
    /// </summary>
    private sealed class PostingModule(HttpClient http) : IJSRuntime, IJSObjectReference
    {
        public string? ImportedPath { get; private set; }

        public async ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        {
            if (identifier == "import")
            {
                // Records the module path the client imported, which the test checks once all
                // three calls are done.
                ImportedPath = (string)args![0]!;
                return (TValue)(object)this;
            }
            // Maps the JS function name to an endpoint suffix. Any name other than generateText or
            // describeImages falls to image, as the image client's call does.
            var path = identifier switch { "generateText" => "text", "describeImages" => "vision", _ => "image" };
            // Serialises by the argument's runtime type with web defaults, so the posted JSON uses
            // the request record's camelCase property names, as interop would.
            var json = JsonSerializer.Serialize(args![0], args[0]!.GetType(), JsonSerializerOptions.Web);
            using var response = await http.PostAsync("/api/evnobex-ai/" + path, new StringContent(json, null, "application/json"), cancellationToken);
            // The response body is read straight into the type the client asked for, so the client
            // parses the endpoint's real JSON.
            return (await response.Content.ReadFromJsonAsync<TValue>(JsonSerializerOptions.Web, cancellationToken))!;
        }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => InvokeAsync<TValue>(identifier, default, args);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task Proxy_client_requests_carry_the_names_the_endpoints_read()
    {
        // A server-owned OpenAI key makes the vendor active without pasting a key.
        await using var host = await ProxyEndpointTests.ProxyHost.StartAsync(o => o.ServerOwnedKeys["OpenAI"] = "sk-server");
        var js = new PostingModule(host.Http);
        var model = new AiCallOptions(Model: "gpt-4.1", MaxTokens: 33);

        var text = await new ProxyTextAiClient(js).GenerateAsync("hello", model);
        var vision = await new ProxyVisionAiClient(js).DescribeAsync(FakeOpenAi.Png, "image/png", "look", model);
        var image = await new ProxyImageGenAiClient(js).GenerateAsync("a cat", new AiCallOptions(Model: "dall-e-3"));

        Assert.Equal("./_content/BlazorPowerTools.AI/js/evnobexAi.js", js.ImportedPath);
        Assert.Equal("echo: hello", text.Value);
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(FakeOpenAi.Png), vision.Value);
        Assert.Equal(FakeOpenAi.Png, image.Value!.Bytes);
        // The fake records the text, vision and image calls in that order, so the model names show
        // that each client carried its model through.
        Assert.Equal(new[] { "gpt-4.1", "gpt-4.1", "dall-e-3" }, host.OpenAi.Calls.Select(c => c.Body.GetProperty("model").GetString()));
        // Index 1 is the vision call, and its MaxTokens of 33 must arrive as
        // max_completion_tokens.
        Assert.Equal(33, host.OpenAi.Calls[1].Body.GetProperty("max_completion_tokens").GetInt32());
    }
}
