/*
 * Blazor-side AI clients that forward text, vision and image-generation requests to a JavaScript
 * module through JS interop instead of calling a provider directly. Each client builds a request
 * record from its arguments and the optional call options, calls one named module function through
 * the shared base, and turns the returned response into a success or failure AiResult. The base
 * imports the module on first use and keeps the reference per instance. Error-kind strings coming
 * back from the module are mapped to AiErrorKind by one shared helper.
 */
using Evnobex.Ai.Abstractions;
using Microsoft.JSInterop;

namespace Evnobex.Ai.Proxy;

/// <summary>Shared JS-interop base for the proxy clients. Imports the AI module's <c>evnobexAi.js</c> via the static-asset URL.</summary>
internal abstract class ProxyAiClientBase : IAsyncDisposable
{
    /// <summary>
    /// The module lives in this library's static assets, so this path must match the library's
    /// content path.
    /// </summary>
    private const string ModulePath = "./_content/BlazorPowerTools.AI/js/evnobexAi.js";

    private readonly IJSRuntime _js;
    /// <summary>
    /// Null until the first call, set once inside the gate and then reused; cleared again on
    /// dispose.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Single-slot gate so that concurrent first calls run only one import.
    /// </summary>
    private readonly SemaphoreSlim _moduleGate = new(1, 1);

    protected ProxyAiClientBase(IJSRuntime js)
    {
        _js = js;
    }

    protected async Task<TResponse> InvokeAsync<TResponse>(string jsMethod, object request, CancellationToken ct)
    {
        var module = await GetModuleAsync(ct);
        // The request object is passed as the single argument to the module function, so its shape
        // is the wire contract with the script.
        return await module.InvokeAsync<TResponse>(jsMethod, ct, request);
    }

    private async Task<IJSObjectReference> GetModuleAsync(CancellationToken ct)
    {
        // Fast path that skips the gate once the module is loaded; the second null check under the
        // gate covers callers that waited while another caller was importing it.
        if (_module is not null) return _module;
        await _moduleGate.WaitAsync(ct);
        try
        {
            if (_module is null)
            {
                _module = await _js.InvokeAsync<IJSObjectReference>("import", ct, ModulePath);
            }
            return _module;
        }
        finally
        {
            _moduleGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // If the interop connection is already gone, the module reference cannot be released,
            // so that exception is ignored and disposal carries on to the gate.
            try { await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { }
            _module = null;
        }
        _moduleGate.Dispose();
    }
}

internal sealed class ProxyTextAiClient : ProxyAiClientBase, ITextAiClient
{
    public ProxyTextAiClient(IJSRuntime js) : base(js) { }

    public async Task<AiResult<string>> GenerateAsync(string prompt, AiCallOptions? options = null, CancellationToken ct = default)
    {
        var request = new EvnobexAiTextRequest(
            Prompt: prompt,
            Model: options?.Model,
            MaxTokens: options?.MaxTokens,
            Temperature: options?.Temperature);
        var response = await InvokeAsync<EvnobexAiTextResponse>("generateText", request, ct);
        // A successful response with no text yields an empty string rather than null.
        return response.Ok
            ? AiResult<string>.Success(response.Text ?? string.Empty)
            : AiResult<string>.Failure(ProxyAiResultMapper.ParseErrorKind(response.ErrorKind), response.ErrorMessage ?? "Unknown proxy text error");
    }
}

internal sealed class ProxyVisionAiClient : ProxyAiClientBase, IVisionAiClient
{
    public ProxyVisionAiClient(IJSRuntime js) : base(js) { }

    public Task<AiResult<string>> DescribeAsync(ReadOnlyMemory<byte> image, string mimeType, string prompt, AiCallOptions? options = null, CancellationToken ct = default)
        => DescribeManyAsync(new[] { (image, mimeType) }, prompt, options, ct);

    public async Task<AiResult<string>> DescribeManyAsync(IReadOnlyList<(ReadOnlyMemory<byte> image, string mimeType)> images, string prompt, AiCallOptions? options = null, CancellationToken ct = default)
    {
        // Rejected before any interop call, so an empty list never reaches the module.
        if (images is null || images.Count == 0)
            return AiResult<string>.Failure(AiErrorKind.Other, "No images supplied.");

        var wireImages = new List<EvnobexAiVisionImage>(images.Count);
        for (var i = 0; i < images.Count; i++)
        {
            // Checked before each image is encoded, so a cancelled call stops without encoding the
            // remaining images.
            ct.ThrowIfCancellationRequested();
            var (mem, mime) = images[i];
            // Images travel as base64 text; every 3 bytes become 4 characters, so a 300-byte image
            // is sent as 400 characters.
            var b64 = Convert.ToBase64String(mem.Span);
            wireImages.Add(new EvnobexAiVisionImage(b64, mime));
        }

        var request = new EvnobexAiVisionRequest(
            Prompt: prompt,
            Images: wireImages,
            Model: options?.Model,
            MaxTokens: options?.MaxTokens,
            Temperature: options?.Temperature);
        var response = await InvokeAsync<EvnobexAiTextResponse>("describeImages", request, ct);
        return response.Ok
            ? AiResult<string>.Success(response.Text ?? string.Empty)
            : AiResult<string>.Failure(ProxyAiResultMapper.ParseErrorKind(response.ErrorKind), response.ErrorMessage ?? "Unknown proxy vision error");
    }
}

internal sealed class ProxyImageGenAiClient : ProxyAiClientBase, IImageGenAiClient
{
    public ProxyImageGenAiClient(IJSRuntime js) : base(js) { }

    public async Task<AiResult<AiImage>> GenerateAsync(string prompt, AiCallOptions? options = null, CancellationToken ct = default)
    {
        // The public IImageGenAiClient contract returns one AiImage, but a
        // proxied vendor can return multiple — take the first.
        var request = new EvnobexAiImageRequest(
            Prompt: prompt,
            Model: options?.Model);
        var response = await InvokeAsync<EvnobexAiImageResponse>("generateImage", request, ct);
        // A response marked Ok but carrying no images is also returned as a failure; if it has no
        // error kind, the mapper yields Other.
        if (!response.Ok || response.Images is null || response.Images.Count == 0)
        {
            return AiResult<AiImage>.Failure(
                ProxyAiResultMapper.ParseErrorKind(response.ErrorKind),
                response.ErrorMessage ?? "Unknown proxy image-gen error");
        }

        var first = response.Images[0];
        // The first image's base64 text is decoded back to bytes; width and height are not taken
        // from the response and stay null.
        var bytes = Convert.FromBase64String(first.Base64);
        return AiResult<AiImage>.Success(new AiImage(bytes, first.Mime, Width: null, Height: null));
    }
}

internal static class ProxyAiResultMapper
{
    /// <summary>
    /// Exact, case-sensitive match: null, an unknown string or a different casing such as
    /// "unauthorized" all become Other.
    /// </summary>
    public static AiErrorKind ParseErrorKind(string? kind)
        => kind switch
        {
            "Unauthorized" => AiErrorKind.Unauthorized,
            "RateLimited" => AiErrorKind.RateLimited,
            "NetworkError" => AiErrorKind.NetworkError,
            "ContentFiltered" => AiErrorKind.ContentFiltered,
            _ => AiErrorKind.Other,
        };
}
