/*
 * Tests the two model provisioners against a loopback server that plays the model host and the
 * hub. Detection models are downloaded once into ModelPath and reused, or loaded into memory when
 * ModelPath is null, and a failed download leaves no file behind. Text-generation models are
 * fetched file by file from a hub folder listing, and files already present are skipped. A run
 * interrupted by a missing file is completed on the next call.
 */
using System.Text;
using System.Text.Json;
using Evnobex.Components.AI;
using Evnobex.ObjectDetection;

namespace Evnobex.Ai.Tests;

public class ProvisionerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("evnobex-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Detection_model_is_kept_in_model_path_and_reused_or_loaded_into_memory()
    {
        var requests = new List<string>();
        var files = new Dictionary<string, byte[]> { ["/models/yolo.onnx"] = TinyModels.Build(DetectorKind.YoloV8) };
        await using var server = await LoopbackServer.ServeFilesAsync(files, requests);
        var config = new DetectionConfig
        {
            Model = TinyModels.Model(DetectorKind.YoloV8),
            ModelPath = _folder,
            CustomModelUri = new Uri(server.BaseUrl + "/models/yolo.onnx"),
        };

        // The first provisioning downloads the model and returns a YOLOv8 detector that already
        // works on the test image.
        using (var first = await new DetectionProvisioner(config).ProvisionAsync())
        {
            Assert.IsType<YoloV8Detector>(first);
            Assert.Equal("dog", first.Detect(TinyModels.Image(64), 64, 64)[0].ClassName);
        }
        using (var second = await new DetectionProvisioner(config).ProvisionAsync())
        {
            Assert.IsType<YoloV8Detector>(second);
        }
        // The second provisioner found the file in ModelPath, so only one request was made.
        Assert.Single(requests);
        // The file is stored under ModelPath at a path set by the model, byte for byte as served.
        Assert.Equal(files["/models/yolo.onnx"], File.ReadAllBytes(Path.Combine(_folder, "Kalray/yolov8/yolov8n.onnx")));

        // Without ModelPath there is nothing to reuse, so the model is downloaded again.
        config.ModelPath = null;
        using (var inMemory = await new DetectionProvisioner(config).ProvisionAsync())
        {
            Assert.Equal("dog", inMemory.Detect(TinyModels.Image(64), 64, 64)[0].ClassName);
        }
        Assert.Equal(2, requests.Count);

        config.CustomModelUri = new Uri(server.BaseUrl + "/models/missing.onnx");
        // A 404 surfaces as HttpRequestException, both when loading into memory and when writing
        // to a folder.
        await Assert.ThrowsAsync<HttpRequestException>(() => new DetectionProvisioner(config).ProvisionAsync());
        config.ModelPath = Path.Combine(_folder, "other");
        await Assert.ThrowsAsync<HttpRequestException>(() => new DetectionProvisioner(config).ProvisionAsync());
        // The failed download leaves no file, not even a partial one, under the new ModelPath.
        Assert.Empty(Directory.GetFiles(config.ModelPath, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Text_generation_model_folder_is_downloaded_from_the_hub()
    {
        var model = new TextGenerationModelInfo("Tiny", "owner/repo", "cpu/int4", "main", 1);
        var configJson = Encoding.UTF8.GetBytes("{}");
        var weights = new byte[] { 1, 2, 3, 4, 5 };
        // The listing mixes files with a directory entry. Directories are not downloaded, and only
        // the three files are numbered in the progress messages.
        var listing = JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            new { type = "file", path = "cpu/int4/model.onnx", size = weights.Length },
            new { type = "directory", path = "cpu/int4/extra", size = 0 },
            new { type = "file", path = "cpu/int4/tokenizer.json", size = 2 },
            new { type = "file", path = "cpu/int4/genai_config.json", size = configJson.Length },
        });
        var requests = new List<string>();
        await using var hub = await LoopbackServer.ServeFilesAsync(new Dictionary<string, byte[]>
        {
            ["/api/models/owner/repo/tree/main/cpu/int4"] = listing,
            ["/owner/repo/resolve/main/cpu/int4/model.onnx"] = weights,
            ["/owner/repo/resolve/main/cpu/int4/genai_config.json"] = configJson,
            ["/api/models/owner/empty/tree/main/cpu/int4"] = "[]"u8.ToArray(),
        }, requests);
        // Already there with the listed size: skipped.
        File.WriteAllText(Path.Combine(_folder, "tokenizer.json"), "ok");

        var status = new List<string>();
        // Files are stored flat in ModelPath, so cpu/int4/model.onnx ends up as model.onnx
        // directly in that folder.
        var provisioner = new TextGenerationProvisioner(new TextGenerationConfig { Model = model, ModelPath = _folder, HuggingFaceEndpoint = hub.BaseUrl })
        {
            OnStatusUpdate = s => { status.Add(s); return Task.CompletedTask; },
        };
        await provisioner.ProvisionAsync();

        Assert.Equal(weights, File.ReadAllBytes(Path.Combine(_folder, "model.onnx")));
        Assert.True(provisioner.IsModelDownloaded());
        // Three requests were made: the listing and the two missing files. tokenizer.json already
        // has the listed 2 bytes and is not fetched.
        Assert.Equal(3, requests.Count);
        // Progress counts every listed file, skipped ones included, so model.onnx is 1/3 and
        // genai_config.json is 3/3. The sizes come from the listing.
        Assert.Contains("Downloading (1/3): model.onnx (5 B)...", status);
        Assert.Contains("Downloading (3/3): genai_config.json (2 B)...", status);
        Assert.DoesNotContain(status, s => s.Contains("tokenizer.json"));

        await provisioner.ProvisionAsync();
        // A complete folder is recognised without contacting the hub, so the request count stays
        // at three.
        Assert.Equal("Model already downloaded.", status[^1]);
        Assert.Equal(3, requests.Count);

        var empty = new TextGenerationProvisioner(new TextGenerationConfig
        {
            Model = model with { HuggingFaceRepo = "owner/empty" },
            ModelPath = Path.Combine(_folder, "empty"),
            HuggingFaceEndpoint = hub.BaseUrl,
        });
        // An empty listing is treated as an error rather than as an empty model.
        await Assert.ThrowsAsync<InvalidOperationException>(() => empty.ProvisionAsync());
    }

    [Fact]
    public async Task Text_generation_model_is_completed_after_a_run_that_failed_before_its_weights()
    {
        // The listing names the marker file first; the weights are missing on the hub at first.
        var listing = JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            new { type = "file", path = "cpu/genai_config.json", size = 2 },
            new { type = "file", path = "cpu/model.onnx", size = 3 },
        });
        // files stays mutable so the missing weights can be added between the two runs.
        var files = new Dictionary<string, byte[]>
        {
            ["/api/models/owner/repo/tree/main/cpu"] = listing,
            ["/owner/repo/resolve/main/cpu/genai_config.json"] = "{}"u8.ToArray(),
        };
        await using var hub = await LoopbackServer.ServeFilesAsync(files, new List<string>());
        var provisioner = new TextGenerationProvisioner(new TextGenerationConfig
        {
            Model = new TextGenerationModelInfo("Tiny", "owner/repo", "cpu", "main", 1),
            ModelPath = _folder,
            HuggingFaceEndpoint = hub.BaseUrl,
        });

        // genai_config.json is written first, then the request for model.onnx gets a 404.
        await Assert.ThrowsAsync<HttpRequestException>(() => provisioner.ProvisionAsync());
        // The marker file alone does not count as a downloaded model.
        Assert.False(provisioner.IsModelDownloaded());

        files["/owner/repo/resolve/main/cpu/model.onnx"] = [1, 2, 3];
        // The second run fetches the missing weights and completes the folder.
        await provisioner.ProvisionAsync();
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(_folder, "model.onnx")));
        Assert.True(provisioner.IsModelDownloaded());
    }
}
