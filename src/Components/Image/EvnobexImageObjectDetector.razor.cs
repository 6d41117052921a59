/*
 * Renders an image onto a canvas, runs object detection on its pixels, and draws the detected
 * boxes on a second canvas stacked over it, with an optional model picker, a confidence slider,
 * action buttons and a results table. After the first render, LoadImage calls the JS module to
 * size and draw the image and reads back its RGBA pixels into _originalPixels. RunDetection
 * provisions a detector when none exists or the model has changed, runs Detect on those pixels off
 * the UI thread, and sends the results as JSON to the overlay. _isLoading, _detections and the two
 * element references are shared by rendering, the JS calls and the event handlers, so they must
 * stay consistent with each other.
 */
using Evnobex.ObjectDetection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;

namespace Evnobex.Components.Image;

/// <summary>
/// Implements IAsyncDisposable so that both the detector and the imported JS module are released
/// when the component leaves the tree.
/// </summary>
public class EvnobexImageObjectDetector : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// A change to Src after the first render triggers a reload in OnParametersSetAsync; an empty
    /// Src never loads anything.
    /// </summary>
    [Parameter] public string Src { get; set; } = string.Empty;
    /// <summary>
    /// Width and Height are CSS lengths used only for display sizing; the canvas pixel size always
    /// follows the loaded image.
    /// </summary>
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Height { get; set; }

    // Detection parameters
    [Parameter] public float ConfidenceThreshold { get; set; } = 0.5f;
    /// <summary>
    /// Passed both into the provisioned detector's config and into every Detect call, together with
    /// ConfidenceThreshold.
    /// </summary>
    [Parameter] public int MaxDetections { get; set; } = 100;
    [Parameter] public DetectionModel Model { get; set; } = DetectionModels.RfDetrLarge2026;
    /// <summary>
    /// ModelPath, HuggingFaceApiToken and CustomModelUri are read only when a detector is
    /// provisioned, so changing them later has no effect until the model changes or the detector is
    /// recreated.
    /// </summary>
    [Parameter] public string? ModelPath { get; set; }
    [Parameter] public string? HuggingFaceApiToken { get; set; }
    [Parameter] public Uri? CustomModelUri { get; set; }

    // UI control
    [Parameter] public bool AutoDetect { get; set; } = false;
    [Parameter] public bool ShowModelSelector { get; set; } = true;
    [Parameter] public bool ShowControls { get; set; } = true;
    [Parameter] public bool ShowBoundingBoxes { get; set; } = true;
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;

    /// <summary>
    /// Receives the same list instance that the component keeps in _detections and renders in the
    /// results table.
    /// </summary>
    [Parameter] public EventCallback<List<DetectionResult>> OnDetectionComplete { get; set; }
    /// <summary>
    /// When a handler is attached, the Reload button calls only this and does no internal reset.
    /// </summary>
    [Parameter] public EventCallback OnReloadImage { get; set; }

    // JS module + element refs
    private IJSObjectReference? _jsModule;

    /// <summary>
    /// Imports the JS module on the first call and returns the cached reference afterwards, so
    /// every JS call in the component goes through the same module instance.
    /// </summary>
    private async Task<IJSObjectReference> GetJsModule()
    {
        if (_jsModule == null)
        {
            _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/BlazorPowerTools.AI/js/evnobexImageObjectDetector.js");
        }
        return _jsModule;
    }
    /// <summary>
    /// Captured during rendering, so these are only usable once a render has completed; this is why
    /// all image work waits for OnAfterRenderAsync.
    /// </summary>
    private ElementReference _canvasRef;
    private ElementReference _overlayRef;

    // Dimensions
    private int _canvasWidth = 1;
    /// <summary>
    /// Starts at 1×1 so the canvases exist before any image size is known; LoadImage replaces both
    /// values with the image's own dimensions.
    /// </summary>
    private int _canvasHeight = 1;
    private bool _isLoading;
    private string _statusMessage = "Loading...";
    /// <summary>
    /// The Src that was last loaded successfully; OnParametersSetAsync compares against it so that
    /// a parameter set with the same Src does not redraw the image.
    /// </summary>
    private string? _loadedSrc;
    private bool _firstRenderComplete;
    /// <summary>
    /// Shown under the controls only while ShowControls is true, and it outlives the loading
    /// overlay, so it also carries detection failures.
    /// </summary>
    private string? _modelStatusMessage;

    // Current image dimensions
    private int _imageWidth;
    private int _imageHeight;

    // Original image pixels for inference — always full-res, never modified
    private byte[]? _originalPixels;

    // Detector (lazy-loaded), and the model it was provisioned for
    private IObjectDetector? _detector;
    /// <summary>
    /// The model the current _detector was built for; RunDetection compares it with Model to decide
    /// whether to provision again.
    /// </summary>
    private DetectionModel? _detectorModel;

    // Current detection results
    private List<DetectionResult>? _detections;

    // Track previous ShowBoundingBoxes so we can detect transitions
    private bool _prevShowBoundingBoxes = true;

    /// <summary>
    /// The camelCase policy sends detection properties to JS under names such as className,
    /// confidence and x1.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Emitted through AddMarkupContent on every render, outside the Enabled check, so the style
    /// block is present even when the component is disabled.
    /// </summary>
    private const string ComponentStyles = """
        <style>
            .evnobex-object-detector {
                display: inline-block;
                font-family: inherit;
            }

            .evnobex-od-canvas-container {
                position: relative;
                display: inline-block;
                line-height: 0;
            }

            .evnobex-od-canvas {
                display: block;
            }

            .evnobex-od-overlay {
                position: absolute;
                top: 0;
                left: 0;
                pointer-events: none;
            }

            .evnobex-od-loading {
                position: absolute;
                top: 0;
                left: 0;
                display: flex;
                align-items: center;
                justify-content: center;
                background: rgba(0, 0, 0, 0.5);
                color: #fff;
                font-size: 1rem;
                font-weight: 500;
                pointer-events: none;
                z-index: 2;
            }

            .evnobex-od-controls {
                margin-top: 0.5rem;
            }

            .evnobex-od-controls-row {
                display: flex;
                align-items: center;
                gap: 0.5rem;
                margin-bottom: 0.4rem;
                flex-wrap: wrap;
            }

            .evnobex-od-label {
                font-size: 0.85rem;
                min-width: 120px;
            }

            .evnobex-od-slider {
                flex: 1;
                max-width: 300px;
            }

            .evnobex-od-select {
                flex: 1;
                max-width: 350px;
                padding: 0.3rem 0.5rem;
                border: 1px solid rgba(128, 128, 128, 0.4);
                border-radius: 4px;
                background: transparent;
                color: inherit;
                font-size: 0.85rem;
                cursor: pointer;
            }

            .evnobex-od-select:disabled {
                opacity: 0.5;
                cursor: not-allowed;
            }

            .evnobex-od-btn {
                padding: 0.35rem 0.75rem;
                border: 1px solid;
                border-radius: 4px;
                background: transparent;
                color: inherit;
                cursor: pointer;
                font-size: 0.85rem;
                transition: background 0.15s, color 0.15s;
            }

            .evnobex-od-btn:disabled {
                opacity: 0.5;
                cursor: not-allowed;
            }

            .evnobex-od-btn-detect {
                border-color: #198754;
                color: #198754;
            }

            .evnobex-od-btn-detect:hover:not(:disabled) {
                background: #198754;
                color: #fff;
            }

            .evnobex-od-btn-clear {
                border-color: #dc3545;
                color: #dc3545;
            }

            .evnobex-od-btn-clear:hover {
                background: #dc3545;
                color: #fff;
            }

            .evnobex-od-btn-reload {
                border-color: #0d6efd;
                color: #0d6efd;
            }

            .evnobex-od-btn-reload:hover:not(:disabled) {
                background: #0d6efd;
                color: #fff;
            }

            .evnobex-od-btn-download {
                border-color: #6c757d;
                color: #6c757d;
            }

            .evnobex-od-btn-download:hover {
                background: #6c757d;
                color: #fff;
            }

            .evnobex-od-model-status {
                font-size: 0.8rem;
                color: #aaa;
                margin-top: 0.25rem;
            }

            .evnobex-od-results {
                margin-top: 0.5rem;
                max-height: 300px;
                overflow-y: auto;
            }

            .evnobex-od-results-table {
                width: 100%;
                border-collapse: collapse;
                font-size: 0.85rem;
            }

            .evnobex-od-results-table th,
            .evnobex-od-results-table td {
                padding: 0.3rem 0.5rem;
                border-bottom: 1px solid rgba(128, 128, 128, 0.3);
                text-align: left;
            }

            .evnobex-od-results-table th {
                font-weight: 600;
                font-size: 0.8rem;
                text-transform: uppercase;
                color: #aaa;
            }
        </style>
        """;

    /// <summary>
    /// Each helper is wrapped in its own region, which gives it a private sequence-number space, so
    /// BuildCanvasArea, BuildControls and BuildResults can all start numbering at 0 without
    /// conflicting with one another.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Enabled)
        {
            builder.OpenElement(0, "div");
            // When CssClass is null, concatenation leaves just the base class with a trailing
            // space.
            builder.AddAttribute(1, "class", "evnobex-object-detector " + CssClass);
            builder.AddAttribute(2, "style", Style);

            builder.OpenRegion(3);
            BuildCanvasArea(builder);
            builder.CloseRegion();

            if (ShowControls)
            {
                builder.OpenRegion(4);
                BuildControls(builder);
                builder.CloseRegion();
            }

            // The results table is rendered only when there is at least one detection, so an empty
            // result list shows no table.
            if (_detections != null && _detections.Count > 0)
            {
                builder.OpenRegion(5);
                BuildResults(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();
        }

        builder.AddMarkupContent(6, ComponentStyles);
    }

    /// <summary>
    /// Stacks two canvases of identical pixel size; the overlay is positioned absolutely on top and
    /// ignores pointer events, so boxes drawn on it line up with the image beneath.
    /// </summary>
    private void BuildCanvasArea(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "evnobex-od-canvas-container");

        // Image canvas
        builder.OpenElement(2, "canvas");
        builder.AddAttribute(3, "class", "evnobex-od-canvas");
        builder.AddAttribute(4, "style", GetCanvasStyle());
        builder.AddAttribute(5, "width", _canvasWidth);
        builder.AddAttribute(6, "height", _canvasHeight);
        builder.AddElementReferenceCapture(7, reference => _canvasRef = reference);
        builder.CloseElement();

        // Overlay canvas for bounding boxes
        builder.OpenElement(8, "canvas");
        builder.AddAttribute(9, "class", "evnobex-od-overlay");
        builder.AddAttribute(10, "style", GetCanvasStyle());
        builder.AddAttribute(11, "width", _canvasWidth);
        builder.AddAttribute(12, "height", _canvasHeight);
        builder.AddElementReferenceCapture(13, reference => _overlayRef = reference);
        builder.CloseElement();

        // The loading layer reuses the canvas style, so it covers the same display area as the
        // image while _statusMessage is shown.
        if (_isLoading)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "evnobex-od-loading");
            builder.AddAttribute(16, "style", GetCanvasStyle());
            builder.OpenElement(17, "span");
            builder.AddContent(18, _statusMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the model row, the slider row and the button row; each event handler re-renders
    /// itself through StateHasChanged.
    /// </summary>
    private void BuildControls(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "evnobex-od-controls");

        if (ShowModelSelector)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "evnobex-od-controls-row");
            builder.AddMarkupContent(4, "<label class=\"evnobex-od-label\">Model:</label>");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "class", "evnobex-od-select");
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnModelChanged));
            // Changing models is blocked while an image load or a detection is in progress.
            builder.AddAttribute(8, "disabled", _isLoading);
            foreach (var option in DetectionModels.All)
            {
                builder.OpenElement(9, "option");
                builder.AddAttribute(10, "value", option.Name);
                // The option is matched by Name, which is also the value that OnModelChanged looks
                // up.
                builder.AddAttribute(11, "selected", option.Name == Model.Name);
                // Integer division rounds the size down to whole megabytes, so an archive of
                // 110,000,000 bytes is shown as 104 MB.
                builder.AddContent(12, $"{option.Name} — {option.InputWidth}×{option.InputHeight}, {option.ArchiveSize / (1024 * 1024)} MB");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Confidence threshold slider
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "evnobex-od-controls-row");
        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "evnobex-od-label");
        builder.AddContent(17, "Confidence: " + ConfidenceThreshold.ToString("P0"));
        builder.CloseElement();
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "range");
        builder.AddAttribute(20, "class", "evnobex-od-slider");
        builder.AddAttribute(21, "min", "0");
        builder.AddAttribute(22, "max", "100");
        // Converts the 0 to 1 threshold to the slider's 0 to 100 scale, truncating; a threshold of
        // 0.555 shows as 55.
        builder.AddAttribute(23, "value", (int)(ConfidenceThreshold * 100f));
        builder.AddAttribute(24, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnThresholdChanged));
        builder.CloseElement();
        builder.CloseElement();

        // Action buttons
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "evnobex-od-controls-row");

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "evnobex-od-btn evnobex-od-btn-detect");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunDetection));
        // Detect stays disabled until LoadImage has stored pixels that passed the size check.
        builder.AddAttribute(30, "disabled", _isLoading || _originalPixels == null);
        builder.AddContent(31, _isLoading ? "Detecting..." : "Detect Objects");
        builder.CloseElement();

        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", "evnobex-od-btn evnobex-od-btn-reload");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleReloadImage));
        builder.AddAttribute(35, "disabled", _isLoading);
        builder.AddContent(36, "Reload Image");
        builder.CloseElement();

        // Clear and Download appear only when there is something drawn to clear or export.
        if (_detections != null && _detections.Count > 0)
        {
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "evnobex-od-btn evnobex-od-btn-clear");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearDetections));
            builder.AddContent(40, "Clear");
            builder.CloseElement();

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "evnobex-od-btn evnobex-od-btn-download");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadSnapshot));
            builder.AddContent(44, "Download");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (_modelStatusMessage != null)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "evnobex-od-model-status");
            builder.AddContent(47, _modelStatusMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Only called when _detections is non-empty, which is what makes the null-forgiving access
    /// below hold.
    /// </summary>
    private void BuildResults(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "evnobex-od-results");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "evnobex-od-results-table");
        builder.AddMarkupContent(4, "<thead><tr><th>#</th><th>Class</th><th>Confidence</th><th>Bounding Box</th></tr></thead>");
        builder.OpenElement(5, "tbody");

        var index = 0;
        foreach (var detection in _detections!)
        {
            // Incremented before use, so rows are numbered starting at 1.
            index++;
            builder.OpenElement(6, "tr");

            builder.OpenElement(7, "td");
            builder.AddContent(8, index);
            builder.CloseElement();

            builder.OpenElement(9, "td");
            builder.AddContent(10, detection.ClassName);
            builder.CloseElement();

            builder.OpenElement(11, "td");
            // Formats confidence as a percentage with one decimal place, so 0.873 becomes roughly
            // 87.3 %, with the exact form depending on the current culture.
            builder.AddContent(12, detection.Confidence.ToString("P1"));
            builder.CloseElement();

            builder.OpenElement(13, "td");
            // Corners are rounded to whole pixels for display only; the stored values are left
            // unchanged.
            builder.AddContent(14, $"({detection.X1:F0}, {detection.Y1:F0}) → ({detection.X2:F0}, {detection.Y2:F0})");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The first image load happens here rather than in OnParametersSetAsync, because the canvas
    /// references only become valid after the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _firstRenderComplete = true;
            if (!string.IsNullOrEmpty(Src))
            {
                await LoadImage();
            }
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Until the first render has run, there are no canvas references to draw on, so
        // OnAfterRenderAsync takes over the initial load instead.
        if (!_firstRenderComplete) return;

        if (!string.IsNullOrEmpty(Src) && Src != _loadedSrc)
        {
            await LoadImage();
        }

        // Handle ShowBoundingBoxes toggle without a full detection rerun
        if (ShowBoundingBoxes != _prevShowBoundingBoxes)
        {
            // Recording the new value first means the toggle is handled once per change, even when
            // there are no detections to redraw or clear.
            _prevShowBoundingBoxes = ShowBoundingBoxes;
            if (_detections != null && _detections.Count > 0)
            {
                // Toggling redraws from the stored _detections without running inference again.
                var module = await GetJsModule();
                if (ShowBoundingBoxes)
                {
                    var json = JsonSerializer.Serialize(_detections, _jsonOptions);
                    await module.InvokeVoidAsync("drawDetections", _overlayRef, json);
                }
                else
                {
                    await module.InvokeVoidAsync("clearDetections", _overlayRef);
                }
            }
        }
    }

    /// <summary>
    /// Resets the detections, asks JS for the image size, resizes the canvases, draws the image and
    /// reads its pixels back. When the returned array has fewer than two entries, _loadedSrc stays
    /// unchanged, so the next parameter set with the same Src tries again.
    /// </summary>
    private async Task LoadImage()
    {
        _isLoading = true;
        _statusMessage = "Loading image...";
        // Old boxes belong to the previous image, so they are dropped before the new image
        // arrives.
        _detections = null;
        StateHasChanged();

        try
        {
            var js = await GetJsModule();
            var resultArray = await js.InvokeAsync<int[]>(
                "loadImage", _canvasRef, _overlayRef, Src);

            if (resultArray is { Length: >= 2 })
            {
                _imageWidth = resultArray[0];
                _imageHeight = resultArray[1];

                _canvasWidth = _imageWidth;
                _canvasHeight = _imageHeight;
                // Recorded before the pixels are read, so a later parameter set with the same Src
                // does not reload, even if the pixel check below fails.
                _loadedSrc = Src;
                StateHasChanged();

                // Allow Blazor to re-render canvas to the new size
                await Task.Delay(10);

                // Draw the original image, then read back its pixels for inference
                await js.InvokeVoidAsync("renderOriginal", _canvasRef, _overlayRef, Src);
                _originalPixels = await js.InvokeAsync<byte[]>("getPixels", _canvasRef);

                // Validate pixel data is available
                if (_originalPixels == null || _originalPixels.Length < _imageWidth * _imageHeight * 4)
                {
                    Console.WriteLine($"EvnobexImageObjectDetector: getPixels returned insufficient data (got {_originalPixels?.Length ?? 0} bytes, expected {_imageWidth * _imageHeight * 4})");
                    _originalPixels = null;
                }

                // Runs while _isLoading is still true; RunDetection sets its own status and clears
                // the flag in its finally block, and this method's finally clears it again.
                if (AutoDetect)
                {
                    await RunDetection();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"EvnobexImageObjectDetector: Failed to load image: {ex.Message}");
            _statusMessage = "Failed to load image";
        }
        finally
        {
            // Runs on success and failure alike, so the overlay and the disabled states never stay
            // stuck on.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Run detection and draw bounding boxes on the overlay canvas.
    /// </summary>
    private async Task RunDetection()
    {
        // Returns silently when there are no valid pixels or the dimensions are zero, so it is
        // safe to call from the slider or AutoDetect before an image is ready.
        if (_originalPixels == null || _imageWidth == 0 || _imageHeight == 0) return;

        _isLoading = true;
        _statusMessage = "Provisioning model...";
        StateHasChanged();

        try
        {
            // Create detector on first use (or after Dispose, or once the host sets another model)
            if (_detector == null || _detectorModel != Model)
            {
                // Releases the previous detector before its replacement is built, so two models
                // are never held at once.
                _detector?.Dispose();
                _modelStatusMessage = $"Downloading {Model.InputWidth}×{Model.InputHeight} model ({Model.ArchiveSize / (1024 * 1024)} MB)...";
                StateHasChanged();

                _detector = await new DetectionProvisioner(new DetectionConfig
                {
                    Model = Model,
                    ModelPath = ModelPath,
                    ConfidenceThreshold = ConfidenceThreshold,
                    MaxDetections = MaxDetections,
                    HuggingFaceApiToken = HuggingFaceApiToken,
                    CustomModelUri = CustomModelUri
                }).ProvisionAsync();
                // Set only after ProvisionAsync succeeds; if provisioning throws, the check above
                // triggers another attempt on the next run.
                _detectorModel = Model;
                _modelStatusMessage = $"Model loaded ({Model.InputWidth}×{Model.InputHeight})";
                StateHasChanged();
            }

            _statusMessage = "Running detection...";
            StateHasChanged();

            // Run inference off the UI thread.
            // Use the original full-res pixels for inference (not the drawn overlay canvas).
            _detections = await Task.Run(() => _detector.Detect(
                _originalPixels, _imageWidth, _imageHeight,
                ConfidenceThreshold, MaxDetections));

            // Draw results
            var js = await GetJsModule();
            // Detection results are stored even when boxes are hidden, so turning
            // ShowBoundingBoxes on later can draw them without rerunning inference.
            if (ShowBoundingBoxes)
            {
                var json = JsonSerializer.Serialize(_detections, _jsonOptions);
                await js.InvokeVoidAsync("drawDetections", _overlayRef, json);
            }
            else
            {
                await js.InvokeVoidAsync("clearDetections", _overlayRef);
            }

            // The callback runs only after the overlay has been updated, and it receives the same
            // list instance that the component renders.
            if (OnDetectionComplete.HasDelegate)
            {
                await OnDetectionComplete.InvokeAsync(_detections);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"EvnobexImageObjectDetector: Detection failed: {ex.Message}");
            _statusMessage = $"Detection failed: {ex.Message}";
            // Clearing the list removes the results table and the Clear and Download buttons on
            // the next render.
            _detections = null;
            // The loading overlay is gone once this ends, so the status line carries the failure.
            _modelStatusMessage = _statusMessage;
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// The list is cleared before the JS call, so the table and buttons disappear even when
    /// clearing the overlay fails.
    /// </summary>
    private async Task ClearDetections()
    {
        _detections = null;
        try
        {
            await (await GetJsModule()).InvokeVoidAsync("clearDetections", _overlayRef);
        }
        catch { }
        StateHasChanged();
    }

    /// <summary>
    /// Asks JS to export the image and overlay canvases under a fixed file name; failures are
    /// swallowed and the UI is left unchanged.
    /// </summary>
    private async Task DownloadSnapshot()
    {
        try
        {
            var js = await GetJsModule();
            await js.InvokeVoidAsync("downloadSnapshot", _canvasRef, _overlayRef, "object-detection.png");
        }
        catch { }
    }

    /// <summary>
    /// Reload button handler — delegates to consumer if subscribed,
    /// otherwise falls back to resetting internal state + reloading from Src.
    /// </summary>
    private async Task HandleReloadImage()
    {
        if (OnReloadImage.HasDelegate)
        {
            await OnReloadImage.InvokeAsync();
            return;
        }

        // Clearing the pixels disables Detect until LoadImage has read fresh pixels from the
        // reloaded image.
        _loadedSrc = null;
        _originalPixels = null;
        _detections = null;
        try { await (await GetJsModule()).InvokeVoidAsync("clearDetections", _overlayRef); } catch { }
        await LoadImage();
    }

    /// <summary>
    /// Fires on every slider movement; the value arrives as a string from 0 to 100, so 42 becomes
    /// 0.42.
    /// </summary>
    private async Task OnThresholdChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var val))
        {
            ConfidenceThreshold = val / 100f;
            StateHasChanged();
            // Reruns detection only when a detector already exists, so moving the slider never
            // starts a model download.
            if (_detector != null && _originalPixels != null)
            {
                await RunDetection();
            }
        }
    }

    /// <summary>
    /// Looks up the selected option by name and ignores names it does not know as well as a
    /// reselection of the current model.
    /// </summary>
    private async Task OnModelChanged(ChangeEventArgs e)
    {
        var selectedName = e.Value?.ToString();
        if (selectedName == null) return;

        var newModel = DetectionModels.All.FirstOrDefault(m => m.Name == selectedName);
        if (newModel == null || newModel.Name == Model.Name) return;

        // Dispose current detector so the next run provisions the new model
        _detector?.Dispose();
        // A null _detector makes the next RunDetection provision the new model, whatever
        // _detectorModel still holds.
        _detector = null;
        _detections = null;
        _modelStatusMessage = null;

        // Update model
        Model = newModel;

        try
        {
            await (await GetJsModule()).InvokeVoidAsync("clearDetections", _overlayRef);
        }
        catch { }

        // Don't auto-run detection — user can click Detect Objects.
        StateHasChanged();
    }

    /// <summary>
    /// Joins only the dimensions that are set; a Width of "100%" with no Height yields
    /// "width:100%", and neither yields an empty style.
    /// </summary>
    private string GetCanvasStyle()
    {
        var styles = new List<string>();
        if (Width != null) styles.Add($"width:{Width}");
        if (Height != null) styles.Add($"height:{Height}");
        return string.Join(";", styles);
    }

    /// <summary>
    /// The detector is released first; a failure while disposing the JS module is swallowed so that
    /// disposal always completes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _detector?.Dispose();
        _detector = null;

        if (_jsModule != null)
        {
            try
            {
                await _jsModule.DisposeAsync();
            }
            catch { }
        }
    }
}
