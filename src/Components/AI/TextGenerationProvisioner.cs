using System.Net.Http.Headers;
using System.Text.Json;

namespace Evnobex.Components.AI;

/// <summary>
/// Handles automatic provisioning (download) of ONNX text generation models from HuggingFace.
/// Downloads all files from the HuggingFace repository subfolder specific to the chosen model.
/// </summary>
public class TextGenerationProvisioner
{
    private TextGenerationConfig config;

    public TextGenerationProvisioner(TextGenerationConfig config)
    {
        this.config = config;
    }

    /// <summary>
    /// Callback invoked with status updates during provisioning.
    /// </summary>
    public Func<string, Task>? OnStatusUpdate { get; set; }

    /// <summary>
    /// Checks whether the model folder already contains a valid ONNX model.
    /// </summary>
    public bool IsModelDownloaded()
    {
        if (string.IsNullOrWhiteSpace(config.ModelPath)) return false;

        // Check for genai_config.json which is the marker for a model in ONNX Runtime GenAI
        return File.Exists(Path.Combine(config.ModelPath, "genai_config.json"));
    }

    /// <summary>
    /// Downloads the model from HuggingFace if not already present.
    /// </summary>
    public async Task ProvisionAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(config.ModelPath))
            throw new InvalidOperationException("ModelPath must be set for auto-provisioning.");

        // Only the genai_config.json marker is checked here; the other files' sizes are checked
        // only in the loop below, which writes the marker last.
        if (IsModelDownloaded())
        {
            await ReportStatus("Model already downloaded.");
            return;
        }

        var model = config.Model;
        await ReportStatus($"Provisioning {model.Name} (~{model.ApproximateSizeMb} MB)...");

        if (!Directory.Exists(config.ModelPath))
            Directory.CreateDirectory(config.ModelPath);

        using var httpClient = CreateHttpClient();

        var files = await ListModelFiles(httpClient, config.HuggingFaceEndpoint, model, cancellationToken);

        // An empty listing is an error, so an empty folder is never reported as provisioned.
        if (files.Count == 0)
            throw new InvalidOperationException($"No files found in {model.HuggingFaceRepo}/{model.SubPath}");

        await ReportStatus($"Downloading {files.Count} files...");

        var downloadedCount = 0;
        foreach (var file in files.OrderBy(f => f.FileName == "genai_config.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var localPath = Path.Combine(config.ModelPath, file.FileName);
            // FileName may still contain folder segments, so the parent folder is created first.
            var localDir = Path.GetDirectoryName(localPath);
            if (localDir != null && !Directory.Exists(localDir))
                Directory.CreateDirectory(localDir);

            // A file counts as done only when its length equals the listed size, so a partial file
            // from a cancelled or failed run is fetched again and overwritten.
            if (File.Exists(localPath) && new FileInfo(localPath).Length == file.Size)
            {
                downloadedCount++;
                continue;
            }

            // The counter includes skipped files, so the number shows the position in the whole
            // list.
            await ReportStatus($"Downloading ({downloadedCount + 1}/{files.Count}): {file.FileName} ({FormatSize(file.Size)})...");

            var url = $"{config.HuggingFaceEndpoint.TrimEnd('/')}/{model.HuggingFaceRepo}/resolve/{model.Revision}/{file.FullPath}";

            // ResponseHeadersRead streams the body straight to disk instead of buffering a large
            // model file in memory.
            using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
            await contentStream.CopyToAsync(fileStream, cancellationToken);
            downloadedCount++;
        }

        await ReportStatus($"Model provisioned successfully at {config.ModelPath}");
    }

    /// <summary>
    /// Lists all files in the model's folder within the HuggingFace repository.
    /// </summary>
    private static async Task<List<ModelFile>> ListModelFiles(
        HttpClient httpClient, string endpoint, TextGenerationModelInfo model, CancellationToken cancellationToken)
    {
        // Use HuggingFace API to list repo files within the specific subdirectory
        var apiUrl = $"{endpoint.TrimEnd('/')}/api/models/{model.HuggingFaceRepo}/tree/{model.Revision}/{model.SubPath}";

        using var response = await httpClient.GetAsync(apiUrl, cancellationToken);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // A JSON null body becomes an empty array and fails the empty-listing check in ProvisionAsync.
        var items = JsonSerializer.Deserialize<JsonElement[]>(json) ?? Array.Empty<JsonElement>();

        var files = new List<ModelFile>();
        foreach (var item in items)
        {
            var type = item.GetProperty("type").GetString();
            // Folder entries are ignored; only "file" entries are downloaded.
            if (type != "file") continue;

            var path = item.GetProperty("path").GetString() ?? "";
            var size = item.GetProperty("size").GetInt64();

            var fileName = path;
            // Strips the subfolder prefix so files land directly under ModelPath, e.g. SubPath
            // "cpu" turns "cpu/model.onnx" into "model.onnx". Paths outside the prefix keep their
            // full path.
            if (path.StartsWith(model.SubPath + "/"))
            {
                fileName = path.Substring(model.SubPath.Length + 1);
            }

            files.Add(new ModelFile(fileName, path, size));
        }

        return files;
    }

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

    private async Task ReportStatus(string status)
    {
        if (OnStatusUpdate != null)
            await OnStatusUpdate(status);
    }

    /// <summary>
    /// Units are 1024-based, e.g. 1_572_864 bytes gives "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
        >= 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes} B"
    };

    private record ModelFile(string FileName, string FullPath, long Size);
}
