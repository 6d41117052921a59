namespace Evnobex.Ai.Abstractions;

/// <summary>
/// One AI vendor's plug-in: tells what it can do, builds per-key clients and lists the
/// vendor's live models for a capability.
/// </summary>
public interface IAiClientFactory
{
    string ProviderName { get; }
    string DisplayName { get; }

    bool SupportsText { get; }
    bool SupportsVision { get; }
    bool SupportsImageGen { get; }

    ITextAiClient? CreateTextClient(string apiKey);
    IVisionAiClient? CreateVisionClient(string apiKey);
    IImageGenAiClient? CreateImageGenClient(string apiKey);

    Task<IReadOnlyList<string>> ListModelsAsync(string apiKey, AiCapability capability, CancellationToken ct = default);
}

public interface ITextAiClient
{
    Task<AiResult<string>> GenerateAsync(string prompt, AiCallOptions? options = null, CancellationToken ct = default);
}

public interface IVisionAiClient
{
    Task<AiResult<string>> DescribeAsync(ReadOnlyMemory<byte> image, string mimeType, string prompt, AiCallOptions? options = null, CancellationToken ct = default);

    Task<AiResult<string>> DescribeManyAsync(IReadOnlyList<(ReadOnlyMemory<byte> image, string mimeType)> images, string prompt, AiCallOptions? options = null, CancellationToken ct = default);
}

public interface IImageGenAiClient
{
    Task<AiResult<AiImage>> GenerateAsync(string prompt, AiCallOptions? options = null, CancellationToken ct = default);
}

/// <summary>
/// Registered only by <c>AddEvnobexAiProxy</c>: its presence says that the proxy clients
/// stand in for the real provider clients.
/// </summary>
public interface IEvnobexAiProxyMarker
{
}
