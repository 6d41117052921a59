namespace Evnobex.Components.AI;

public class TextGenerationConfig
{
    public string? HuggingFaceApiToken { get; set; }
    /// <summary>
    /// Defaults to a bundled model entry; ModelPath starts empty.
    /// </summary>
    public TextGenerationModelInfo Model { get; set; } = TextGenerationModels.Phi4MiniInstructCpuInt4;
    public string ModelPath { get; set; } = string.Empty;
    /// <summary>
    /// Root of the model hub that the files are listed and downloaded from.
    /// </summary>
    public string HuggingFaceEndpoint { get; set; } = "https://huggingface.co";
}
