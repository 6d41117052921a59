/*
 * Calls the OpenAI REST API for text chat, image description and image generation. Each sealed
 * client picks a model, falling back from the per-call model to its configured one, and builds an
 * anonymous payload. ChatAsync and the image client hand that payload to PostAsync, which sends it
 * with a bearer key. PostAsync returns either the parsed JSON root or a failure whose AiErrorKind
 * comes from the HTTP status and the provider's error code. The callers then read their answer out
 * of that JSON and turn missing fields into failures of their own.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evnobex.Ai.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evnobex.Ai.OpenAi;

/// <summary>
/// Shared REST call of the OpenAI clients: posts JSON with the bearer key and maps the
/// provider's failures onto <see cref="AiErrorKind"/>.
/// </summary>
internal abstract class OpenAiClientBase
{
    /// <summary>
    /// Null members are left out of the JSON, so max_completion_tokens, temperature and
    /// response_format are only sent when they have a value.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger _log;

    protected OpenAiClientBase(IHttpClientFactory httpFactory, IOptions<OpenAiOptions> options, ILogger log)
    {
        _httpFactory = httpFactory;
        // Options.Value is read once here and kept for the client's lifetime.
        Options = options.Value;
        _log = log;
    }

    protected OpenAiOptions Options { get; }

    /// <summary>The per-call model when given, else the configured one.</summary>
    protected static string? PickModel(AiCallOptions? call, string? configured)
        => string.IsNullOrWhiteSpace(call?.Model) ? configured : call.Model;

    /// <summary>
    /// Returns the root JSON object on a 2xx status. Every other outcome, including a transport
    /// failure, comes back as a failed AiResult rather than an exception; only a cancellation
    /// requested through ct propagates.
    /// </summary>
    protected async Task<AiResult<JsonElement>> PostAsync(string path, object payload, AiCallOptions? call, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient();
        // The trailing slash on BaseUrl is trimmed, so "…/v1" and "…/v1/" both join
        // "chat/completions" with a single slash.
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{Options.BaseUrl.TrimEnd('/')}/{path}")
        {
            Content = JsonContent.Create(payload, options: PayloadOptions),
        };
        // A blank or whitespace per-call key falls back to the configured key, the same way
        // PickModel falls back for the model.
        var apiKey = string.IsNullOrWhiteSpace(call?.ApiKey) ? Options.ApiKey : call.ApiKey;
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        int status;
        string body;
        try
        {
            using var response = await http.SendAsync(req, ct).ConfigureAwait(false);
            status = (int)response.StatusCode;
            // The body is read in full before the response is disposed, so an error body is still
            // available for parsing below.
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Only transport errors and timeouts reach here. A TaskCanceledException counts as a
            // timeout only when the caller's token was not cancelled; a cancellation the caller
            // asked for is not caught.
            _log.LogWarning(ex, "OpenAI request to {Path} failed", path);
            return AiResult<JsonElement>.Failure(AiErrorKind.NetworkError, $"Could not reach OpenAI: {ex.Message}");
        }

        // When the body is not JSON, root stays default with ValueKind Undefined, and the checks
        // below treat it like a body with no error object.
        JsonElement root = default;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Clone detaches the element from the document, which is disposed at the end of this
            // block.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
        }

        // A 2xx answer whose body is not a JSON object still fails, as Other with a text such as
        // "OpenAI returned status 200."
        if (status is >= 200 and < 300 && root.ValueKind == JsonValueKind.Object)
            return AiResult<JsonElement>.Success(root);

        string? message = null, code = null;
        // message and code are taken from error.message and error.code only when those are
        // strings; anything else leaves them null.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
        }
        // The status is checked before the error code. A 429 with code content_filter is
        // RateLimited, while a 400 with code content_policy_violation becomes ContentFiltered.
        var kind = status switch
        {
            401 or 403 => AiErrorKind.Unauthorized,
            429 => AiErrorKind.RateLimited,
            _ when code is "content_policy_violation" or "content_filter" => AiErrorKind.ContentFiltered,
            _ => AiErrorKind.Other,
        };
        // Without a provider message, for example a 502 with an HTML body, the text is "OpenAI
        // returned status 502."
        return AiResult<JsonElement>.Failure(kind, message ?? $"OpenAI returned status {status}.");
    }

    /// <summary>Posts one user message as a chat completion and reads choices[0].message.content.</summary>
    protected async Task<AiResult<string>> ChatAsync(string? model, object content, AiCallOptions? options, CancellationToken ct)
    {
        // content is either the prompt string or a list of text and image parts, and it is
        // serialized as given.
        var payload = new
        {
            model,
            messages = new[] { new { role = "user", content } },
            max_completion_tokens = options?.MaxTokens,
            temperature = options?.Temperature,
        };
        var result = await PostAsync("chat/completions", payload, options, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
            return AiResult<string>.Failure(result.ErrorKind, result.Message!);

        // An absent, non-array or empty choices value is a failure; only the first choice is ever
        // read.
        if (!result.Value.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            return AiResult<string>.Failure(AiErrorKind.Other, "OpenAI returned no choices.");

        var choice = choices[0];
        // A content_filter finish reason on an otherwise successful response is reported as
        // ContentFiltered rather than as empty text.
        if (choice.TryGetProperty("finish_reason", out var finish) && finish.ValueKind == JsonValueKind.String && finish.GetString() == "content_filter")
            return AiResult<string>.Failure(AiErrorKind.ContentFiltered, "The answer was withheld by OpenAI's content filter.");

        var text = choice.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var answer) && answer.ValueKind == JsonValueKind.String
            ? answer.GetString()
            : null;
        // A choice without a string message.content, such as a null content, succeeds with an
        // empty string instead of failing.
        return AiResult<string>.Success(text ?? string.Empty);
    }
}

internal sealed class OpenAiTextClient : OpenAiClientBase, ITextAiClient
{
    public OpenAiTextClient(IHttpClientFactory httpFactory, IOptions<OpenAiOptions> options, ILogger<OpenAiTextClient> log)
        : base(httpFactory, options, log) { }

    public Task<AiResult<string>> GenerateAsync(string prompt, AiCallOptions? options = null, CancellationToken ct = default)
        => ChatAsync(PickModel(options, Options.TextModel), prompt, options, ct);
}

internal sealed class OpenAiVisionClient : OpenAiClientBase, IVisionAiClient
{
    public OpenAiVisionClient(IHttpClientFactory httpFactory, IOptions<OpenAiOptions> options, ILogger<OpenAiVisionClient> log)
        : base(httpFactory, options, log) { }

    /// <summary>
    /// A single image takes the same path as several, wrapped in a one-element list.
    /// </summary>
    public Task<AiResult<string>> DescribeAsync(ReadOnlyMemory<byte> image, string mimeType, string prompt, AiCallOptions? options = null, CancellationToken ct = default)
        => DescribeManyAsync(new[] { (image, mimeType) }, prompt, options, ct);

    public Task<AiResult<string>> DescribeManyAsync(IReadOnlyList<(ReadOnlyMemory<byte> image, string mimeType)> images, string prompt, AiCallOptions? options = null, CancellationToken ct = default)
    {
        // The prompt comes first, then each image as a data: URL.
        var content = new List<object> { new { type = "text", text = prompt } };
        // Each image is base64-encoded in full into the request, so the payload grows by about
        // four bytes for every three image bytes. An empty list sends the prompt alone.
        foreach (var (image, mimeType) in images)
        {
            content.Add(new
            {
                type = "image_url",
                image_url = new { url = $"data:{mimeType};base64,{Convert.ToBase64String(image.Span)}" },
            });
        }
        return ChatAsync(PickModel(options, Options.VisionModel), content, options, ct);
    }
}

internal sealed class OpenAiImageClient : OpenAiClientBase, IImageGenAiClient
{
    public OpenAiImageClient(IHttpClientFactory httpFactory, IOptions<OpenAiOptions> options, ILogger<OpenAiImageClient> log)
        : base(httpFactory, options, log) { }

    public async Task<AiResult<AiImage>> GenerateAsync(string prompt, AiCallOptions? options = null, CancellationToken ct = default)
    {
        var model = PickModel(options, Options.ImageModel);
        var payload = new
        {
            model,
            prompt,
            n = 1,
            // DALL-E answers with a URL unless asked for base64; the gpt-image models always
            // answer base64 and refuse the parameter.
            response_format = model?.StartsWith("dall-e", StringComparison.OrdinalIgnoreCase) == true ? "b64_json" : null,
        };
        var result = await PostAsync("images/generations", payload, options, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
            return AiResult<AiImage>.Failure(result.ErrorKind, result.Message!);

        // Only data[0].b64_json is read, so a response that carries a URL instead ends here as
        // "OpenAI returned no image."
        if (!result.Value.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array || data.GetArrayLength() == 0
            || !data[0].TryGetProperty("b64_json", out var b64) || b64.ValueKind != JsonValueKind.String)
        {
            return AiResult<AiImage>.Failure(AiErrorKind.Other, "OpenAI returned no image.");
        }

        // The bytes are always labelled image/png, and width and height are left unknown whatever
        // the response holds.
        return AiResult<AiImage>.Success(new AiImage(b64.GetBytesFromBase64(), "image/png", Width: null, Height: null));
    }
}
