using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evnobex.Ai.Proxy;

// ----- Images ----------------------------------------------------------------

public sealed record EvnobexAiImageRequest(
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("size")] string? Size = null,
    [property: JsonPropertyName("vendor")] string? VendorPreference = null
);

/// <summary>
/// Ok selects which fields carry meaning: when true, Images holds the result; when false, ErrorKind
/// and ErrorMessage describe the failure. Images is a non-nullable list, so a failed response still
/// needs a list (an empty one) rather than null for callers that iterate it. Vendor names the
/// vendor that answered, which may differ from the requested VendorPreference.
/// </summary>
public sealed record EvnobexAiImageResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("images")] IReadOnlyList<EvnobexAiVisionImage> Images,
    [property: JsonPropertyName("errorKind")] string? ErrorKind,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage,
    [property: JsonPropertyName("vendor")] string? Vendor
);

// ----- Model listings --------------------------------------------------------

public sealed record EvnobexAiModelsResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("vendor")] string? Vendor,
    [property: JsonPropertyName("capability")] string? Capability,
    [property: JsonPropertyName("models")] IReadOnlyList<string> Models,
    [property: JsonPropertyName("fromCache")] bool FromCache,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage
);

// ----- URL fetch -------------------------------------------------------------

public sealed record EvnobexAiFetchUrlRequest(
    [property: JsonPropertyName("url")] string Url
);
