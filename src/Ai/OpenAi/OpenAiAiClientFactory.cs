using System.Net.Http.Headers;
using System.Text.Json;
using Evnobex.Ai.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Evnobex.Ai.OpenAi;

/// <summary>
/// Produces per-session OpenAI clients - each call captures the
/// session's API key into its own <see cref="OpenAiOptions"/>. Model defaults
/// from <see cref="OpenAiOptions"/> seed the per-session values (set at registration).
///
/// Lists models from GET /v1/models with <c>id</c> prefix filtering so the dropdown
/// shows only models usable for the requested capability (no embeddings / TTS /
/// moderation). GPT-family models back the chat and vision pickers; image models
/// back the image-generation picker.
/// </summary>
internal sealed class OpenAiAiClientFactory : IAiClientFactory
{
    private const string DefaultTextModel = "gpt-4o-mini";
    private const string DefaultVisionModel = "gpt-4o";
    private const string DefaultImageModel = "gpt-image-1";

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly OpenAiOptions _defaults;

    public OpenAiAiClientFactory(IHttpClientFactory httpFactory, IOptions<OpenAiOptions> defaults, ILoggerFactory? loggerFactory = null)
    {
        _httpFactory = httpFactory;
        _defaults = defaults.Value;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
    }

    public string ProviderName => "OpenAI";
    public string DisplayName => "OpenAI (GPT)";

    public bool SupportsText => true;
    public bool SupportsVision => true;
    public bool SupportsImageGen => true;

    public ITextAiClient? CreateTextClient(string apiKey)
    {
        // A blank key returns null instead of a client that would fail on its first call.
        if (string.IsNullOrWhiteSpace(apiKey)) return null;
        return new OpenAiTextClient(_httpFactory, BuildOptions(apiKey), _loggerFactory.CreateLogger<OpenAiTextClient>());
    }

    public IVisionAiClient? CreateVisionClient(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return null;
        return new OpenAiVisionClient(_httpFactory, BuildOptions(apiKey), _loggerFactory.CreateLogger<OpenAiVisionClient>());
    }

    public IImageGenAiClient? CreateImageGenClient(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return null;
        return new OpenAiImageClient(_httpFactory, BuildOptions(apiKey), _loggerFactory.CreateLogger<OpenAiImageClient>());
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(string apiKey, AiCapability capability, CancellationToken ct = default)
    {
        // Queries the provider's model list with the session's API key.
        var http = _httpFactory.CreateClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{_defaults.BaseUrl.TrimEnd('/')}/models");
        // The caller's key is sent as a bearer token on this request only and is never stored on
        // the shared client.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await http.SendAsync(req, ct).ConfigureAwait(false);
        // An invalid key or a provider error throws here instead of returning an empty list.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

        var ids = new List<string>();
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in data.EnumerateArray())
            {
                if (!item.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String)
                    continue;
                var id = idEl.GetString();
                if (string.IsNullOrWhiteSpace(id)) continue;
                // The ids keep the provider's order; nothing is sorted or de-duplicated.
                if (IsChatLikeModel(id, capability)) ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>
    /// Every client gets its own options instance, so session keys never share state. A blank
    /// configured model falls back to the built-in default for that capability.
    /// </summary>
    private IOptions<OpenAiOptions> BuildOptions(string apiKey) => Options.Create(new OpenAiOptions
    {
        ApiKey = apiKey,
        TextModel = string.IsNullOrWhiteSpace(_defaults.TextModel) ? DefaultTextModel : _defaults.TextModel,
        VisionModel = string.IsNullOrWhiteSpace(_defaults.VisionModel) ? DefaultVisionModel : _defaults.VisionModel,
        ImageModel = string.IsNullOrWhiteSpace(_defaults.ImageModel) ? DefaultImageModel : _defaults.ImageModel,
        BaseUrl = _defaults.BaseUrl,
    });

    /// <summary>
    /// Filter the <c>/v1/models</c> response down to model families we know how to drive
    /// for the requested capability. Keeps a tight allowlist so the dropdown does not
    /// pollute with embeddings / audio-only models.
    ///
    /// Text / Vision: <c>gpt-*</c>, <c>o1*</c>, <c>o3*</c>, <c>o4*</c>, <c>chatgpt-*</c> minus the
    /// dall-e / image / tts / whisper / transcribe / realtime / embedding / moderation
    /// families OpenAI also hosts on the same endpoint.
    /// ImageGen: <c>dall-e-*</c> and <c>gpt-image-*</c>.
    /// Any other capability: nothing.
    /// </summary>
    internal static bool IsChatLikeModel(string id, AiCapability capability)
    {
        var lower = id.ToLowerInvariant();

        // The checks run on a lowercased copy, so "GPT-4o" and "gpt-4o" are classified the same
        // way.
        var isImageModel = lower.StartsWith("dall-e-") || lower.StartsWith("gpt-image-");
        var isEmbedding = lower.Contains("embedding") || lower.StartsWith("text-embedding-");
        // Substring tests drop ids like "gpt-4o-realtime-preview" or "gpt-4o-mini-tts" even though
        // their prefix is in the chat family.
        var isAudio = lower.Contains("whisper") || lower.Contains("tts") || lower.Contains("transcribe") || lower.Contains("realtime");
        var isModeration = lower.Contains("moderation");

        var isChatFamily =
            lower.StartsWith("gpt-") ||
            lower.StartsWith("o1") ||
            lower.StartsWith("o3") ||
            lower.StartsWith("o4") ||
            lower.StartsWith("chatgpt-");

        return capability switch
        {
            AiCapability.ImageGeneration => isImageModel,
            AiCapability.Text or AiCapability.Vision => isChatFamily && !isImageModel && !isEmbedding && !isAudio && !isModeration,
            _ => false,
        };
    }
}
