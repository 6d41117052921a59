/*
 * Defines the JSON wire records for an AI proxy, covering key activation and status, text and
 * vision prompts, image generation, model listings and URL fetches. Every property is bound to a
 * camelCase JSON name through JsonPropertyName, so renaming a C# member leaves the wire format
 * unchanged, while changing a JsonPropertyName string breaks whatever reads or writes that JSON.
 * In the request records, the optional members default to null, so a caller can send only a
 * prompt. Each request exposes VendorPreference under the JSON name "vendor", which is the same
 * name the responses use for their Vendor field. The text and image responses share one shape: an
 * Ok flag, a payload, ErrorKind, ErrorMessage and Vendor.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evnobex.Ai.Proxy;

// ----- Key activation and status ---------------------------------------------

public sealed record EvnobexAiAuthRequest(
    [property: JsonPropertyName("vendor")] string Vendor,
    [property: JsonPropertyName("apiKey")] string ApiKey
);

/// <summary>
/// Default*Vendor name the first active vendor that supports each capability; ErrorMessage is
/// set only on a refused activation.
/// </summary>
public sealed record EvnobexAiAuthStatusResponse(
    [property: JsonPropertyName("anyActive")] bool AnyActive,
    [property: JsonPropertyName("activeVendors")] IReadOnlyList<string> ActiveVendors,
    [property: JsonPropertyName("defaultTextVendor")] string? DefaultTextVendor,
    [property: JsonPropertyName("defaultVisionVendor")] string? DefaultVisionVendor,
    [property: JsonPropertyName("defaultImageVendor")] string? DefaultImageVendor,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage,
    [property: JsonPropertyName("demoMode")] bool DemoMode
);

// ----- Text and vision -------------------------------------------------------

public sealed record EvnobexAiTextRequest(
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("maxTokens")] int? MaxTokens = null,
    [property: JsonPropertyName("temperature")] double? Temperature = null,
    [property: JsonPropertyName("vendor")] string? VendorPreference = null
);

/// <summary>
/// Nothing in the record ties Ok to which fields are filled. Text and the two error fields are all
/// nullable, so readers should check Ok before trusting Text.
/// </summary>
public sealed record EvnobexAiTextResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("errorKind")] string? ErrorKind,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage,
    [property: JsonPropertyName("vendor")] string? Vendor
);

/// <summary>
/// Images is a positional parameter placed ahead of the optional ones, so every caller must supply
/// a list, though the record itself does not reject an empty one.
/// </summary>
public sealed record EvnobexAiVisionRequest(
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("images")] IReadOnlyList<EvnobexAiVisionImage> Images,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("maxTokens")] int? MaxTokens = null,
    [property: JsonPropertyName("temperature")] double? Temperature = null,
    [property: JsonPropertyName("vendor")] string? VendorPreference = null
);

/// <summary>One image on the wire: its bytes as base64 and its MIME type.</summary>
public sealed record EvnobexAiVisionImage(
    [property: JsonPropertyName("base64")] string Base64,
    [property: JsonPropertyName("mime")] string Mime
);

// ----- Images ----------------------------------------------------------------

public sealed record EvnobexAiImageRequest(
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("model")] string? Model = null,
    [property: JsonPropertyName("size")] string? Size = null,
    [property: JsonPropertyName("vendor")] string? VendorPreference = null
);

/// <summary>
/// This reuses EvnobexAiVisionImage, so generated images travel as base64 plus a MIME type, exactly
/// like vision inputs. A result can therefore be passed straight back into a vision request.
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
