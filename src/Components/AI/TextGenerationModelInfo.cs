/*
 * Describes a downloadable text generation model and keeps a static catalog of three preset
 * entries that share one repository and revision but differ in subfolder and approximate size.
 */
namespace Evnobex.Components.AI
{
	/// <summary>
	/// As a positional record, two instances are equal when all five values match.
	/// </summary>
	public record TextGenerationModelInfo(string Name, string HuggingFaceRepo, string SubPath, string Revision,
		long ApproximateSizeMb);

	public static class TextGenerationModels
	{
		public static readonly TextGenerationModelInfo Phi4MiniInstructCpuInt4 = new TextGenerationModelInfo(
			"Phi-4-mini-instruct (CPU, int4)", "microsoft/Phi-4-mini-instruct-onnx",
			"cpu_and_mobile/cpu-int4-rtn-block-32-acc-level-4", "main", 4930);

		/// <summary>
		/// This entry and the DirectML one carry the same size figure, and both are smaller than
		/// the CPU entry.
		/// </summary>
		public static readonly TextGenerationModelInfo Phi4MiniInstructCudaInt4 = new TextGenerationModelInfo(
			"Phi-4-mini-instruct (CUDA, int4)", "microsoft/Phi-4-mini-instruct-onnx",
			"gpu/gpu-int4-rtn-block-32-acc-level-4", "main", 3440);

		public static readonly TextGenerationModelInfo Phi4MiniInstructDirectMlInt4 = new TextGenerationModelInfo(
			"Phi-4-mini-instruct (DirectML, int4)", "microsoft/Phi-4-mini-instruct-onnx",
			"directml/directml-int4-awq-block-128", "main", 3440);
	}
}
