using System.Net.Http.Headers;

namespace Evnobex.ObjectDetection;

/// <summary>
/// Downloads a detection model (from CustomModelUri, else from the model hub) and loads it
/// into the detector class the model names. With ModelPath set the file is kept under that
/// folder and reused on the next call; without it the model is downloaded into memory.
/// </summary>
public class DetectionProvisioner
{
    private const string HuggingFaceEndpoint = "https://huggingface.co";

    private readonly DetectionConfig config;

    public DetectionProvisioner(DetectionConfig config)
    {
        this.config = config;
    }

    public async Task<IObjectDetector> ProvisionAsync(CancellationToken cancellationToken = default)
    {
        var model = config.Model;
        using var http = CreateHttpClient();

        if (!string.IsNullOrWhiteSpace(config.ModelPath))
        {
            var localFile = Path.Combine(config.ModelPath, model.HuggingFaceRepo, model.FilePath);
            if (!File.Exists(localFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
                using var response = await http.GetAsync(ModelUri(), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // Written beside the target first, so a broken download is never taken for the model.
                var partial = localFile + ".part";
                await using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                await using (var fileStream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    await contentStream.CopyToAsync(fileStream, cancellationToken);
                }
                File.Move(partial, localFile, overwrite: true);
            }

            return model.Detector switch
            {
                DetectorKind.RtmDet => new RtmDetDetector(localFile, model),
                DetectorKind.YoloV8 => new YoloV8Detector(localFile, model),
                _ => new RfDetrDetector(localFile, model),
            };
        }

        var bytes = await http.GetByteArrayAsync(ModelUri(), cancellationToken);
        return model.Detector switch
        {
            DetectorKind.RtmDet => new RtmDetDetector(bytes, model),
            DetectorKind.YoloV8 => new YoloV8Detector(bytes, model),
            _ => new RfDetrDetector(bytes, model),
        };
    }

    private Uri ModelUri() => config.CustomModelUri
        ?? new Uri($"{HuggingFaceEndpoint}/{config.Model.HuggingFaceRepo}/resolve/{config.Model.Revision}/{config.Model.FilePath}");

    private HttpClient CreateHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromHours(2)
        };

        if (!string.IsNullOrWhiteSpace(config.HuggingFaceApiToken))
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", config.HuggingFaceApiToken);
        }

        return client;
    }
}
