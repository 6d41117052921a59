namespace Evnobex.Ai.OpenAi;

/// <summary>
/// Settings of the OpenAI provider. BaseUrl is the REST API root that every call goes to.
/// </summary>
public sealed class OpenAiOptions
{
    public string? ApiKey { get; set; }
    public string? TextModel { get; set; } = "gpt-4o-mini";
    public string? VisionModel { get; set; } = "gpt-4o";
    public string? ImageModel { get; set; } = "gpt-image-1";
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";
}
