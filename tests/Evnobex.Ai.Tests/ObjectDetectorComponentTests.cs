/*
 * Renders the image object detector component with bUnit, with the browser's JavaScript module
 * faked. Models are served from a local loopback server or placed in a temporary ModelPath folder.
 * The first test drives detect, clear, a model switch through the select and then through the
 * parameter, and counts server requests to show that a model kept in ModelPath is not downloaded
 * again. The second test shows a failed download surfacing as a status message.
 */
using Bunit;
using Evnobex.Components.Image;
using Evnobex.ObjectDetection;

namespace Evnobex.Ai.Tests;

public class ObjectDetectorComponentTests : BunitContext
{
    private const string Module = "./_content/BlazorPowerTools.AI/js/evnobexImageObjectDetector.js";
    /// <summary>
    /// Each test instance gets its own temporary folder to use as ModelPath, and the folder is
    /// deleted in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("evnobex-component-").FullName;
    private readonly BunitJSModuleInterop _js;

    public ObjectDetectorComponentTests()
    {
        // The browser's part: a 64×64 image, its top-left quadrant red.
        _js = JSInterop.SetupModule(Module);
        _js.Setup<int[]>("loadImage", _ => true).SetResult([64, 64]);
        _js.Setup<byte[]>("getPixels", _ => true).SetResult(TinyModels.Image(64, halfRedQuadrant: -1));
        // Any other module call, such as drawDetections, is accepted as a void call; its
        // invocations are still recorded for the assertions below.
        _js.SetupVoid(_ => true).SetVoidResult();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The delete is recursive because the tests write model files into subfolders.
        Directory.Delete(_folder, recursive: true);
    }

    private IRenderedComponent<EvnobexImageObjectDetector> RenderDetector(Uri modelUri) => Render<EvnobexImageObjectDetector>(p => p
        .Add(c => c.Src, "photo.png")
        .Add(c => c.Model, TinyModels.Model(DetectorKind.RfDetr))
        .Add(c => c.ModelPath, _folder)
        .Add(c => c.CustomModelUri, modelUri));

    [Fact]
    public async Task Detect_fills_the_results_clear_empties_them_and_a_new_model_is_provisioned_after_switching()
    {
        var requests = new List<string>();
        await using var server = await LoopbackServer.ServeFilesAsync(
            new Dictionary<string, byte[]> { ["/rfdetr.onnx"] = TinyModels.Build(DetectorKind.RfDetr) }, requests);
        // The YOLOv8 model is already in ModelPath, so switching needs no download.
        var yoloFile = Path.Combine(_folder, "Kalray/yolov8/yolov8n.onnx");
        Directory.CreateDirectory(Path.GetDirectoryName(yoloFile)!);
        File.WriteAllBytes(yoloFile, TinyModels.Build(DetectorKind.YoloV8));

        var cut = RenderDetector(new Uri(server.BaseUrl + "/rfdetr.onnx"));
        // The detect button starts disabled, so waiting for it to be enabled lets the component
        // finish its startup before the click.
        cut.WaitForAssertion(() => Assert.False(cut.Find(".evnobex-od-btn-detect").HasAttribute("disabled")));

        cut.Find(".evnobex-od-btn-detect").Click();
        // Detection completes asynchronously, so the result is waited for, for up to 20 seconds,
        // instead of asserted at once.
        cut.WaitForAssertion(() => Assert.Equal("person", cut.Find(".evnobex-od-results-table tbody td:nth-child(2)").TextContent), TimeSpan.FromSeconds(20));
        Assert.Single(cut.FindAll(".evnobex-od-results-table tbody tr"));
        // The full red top-left quadrant of the 64×64 image is shown as (0, 0) → (32, 32).
        Assert.Equal("(0, 0) → (32, 32)", cut.Find(".evnobex-od-results-table tbody td:nth-child(4)").TextContent);
        Assert.Contains("person", _js.Invocations["drawDetections"].Last().Arguments[1]!.ToString());
        // One request so far: the RF-DETR model was fetched once from the server.
        Assert.Single(requests);

        cut.Find(".evnobex-od-btn-clear").Click();
        Assert.Empty(cut.FindAll(".evnobex-od-results-table"));

        cut.Find(".evnobex-od-select").Change("YOLOv8n");
        cut.Find(".evnobex-od-btn-detect").Click();
        cut.WaitForAssertion(() => Assert.Equal("dog", cut.Find(".evnobex-od-results-table tbody td:nth-child(2)").TextContent), TimeSpan.FromSeconds(20));
        // Still one request, because the YOLOv8 model came from ModelPath.
        Assert.Single(requests);

        // The host page sets the model parameter back: the next run uses that model, kept in ModelPath.
        cut.Render(p => p.Add(c => c.Model, TinyModels.Model(DetectorKind.RfDetr)));
        cut.Find(".evnobex-od-btn-detect").Click();
        cut.WaitForAssertion(() => Assert.Equal("person", cut.Find(".evnobex-od-results-table tbody td:nth-child(2)").TextContent), TimeSpan.FromSeconds(20));
        // Still one request, because the RF-DETR model fetched at the start is reused from
        // ModelPath.
        Assert.Single(requests);
    }

    [Fact]
    public async Task A_failed_provisioning_shows_its_message()
    {
        // The server has no files, so every request it gets returns a 404.
        await using var server = await LoopbackServer.ServeFilesAsync(new Dictionary<string, byte[]>(), new List<string>());

        var cut = RenderDetector(new Uri(server.BaseUrl + "/missing.onnx"));
        cut.WaitForAssertion(() => Assert.False(cut.Find(".evnobex-od-btn-detect").HasAttribute("disabled")));
        cut.Find(".evnobex-od-btn-detect").Click();

        // The download failure only shows after the click, as status text that includes the HTTP
        // status code.
        cut.WaitForAssertion(() => Assert.StartsWith("Detection failed:", cut.Find(".evnobex-od-model-status").TextContent), TimeSpan.FromSeconds(20));
        Assert.Contains("404", cut.Find(".evnobex-od-model-status").TextContent);
        Assert.Empty(cut.FindAll(".evnobex-od-results-table"));
    }
}
