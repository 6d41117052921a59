// Stand-in for the OpenAI REST API (not the real service), for the three calls the provider
// makes: GET /v1/models, POST /v1/chat/completions (the answer repeats the prompt and names each
// image's type and pixel size, read from its bytes) and POST /v1/images/generations (a PNG drawn
// from the prompt, as b64_json). Only the key it was started with is accepted.
//   dotnet run stubs/OpenAiStub.cs -- --key sk-local --urls http://127.0.0.1:5101
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false

using System.IO.Compression;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var key = app.Configuration["key"] ?? throw new InvalidOperationException("Start it with --key <api key>.");

app.Use(async (ctx, next) =>
{
    if (ctx.Request.Headers.Authorization.ToString() != $"Bearer {key}")
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new
        {
            error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" },
        });
        return;
    }
    await next();
});

// The ids are fixed and there is no created field, which the real endpoint gives for each model.
app.MapGet("/v1/models", () => new
{
    @object = "list",
    data = new[] { "gpt-4o-mini", "gpt-4o", "text-embedding-3-small", "whisper-1", "gpt-4o-mini-tts", "gpt-image-1", "dall-e-3" }
        .Select(id => new { id, @object = "model", owned_by = "stub" }),
});

app.MapPost("/v1/chat/completions", (JsonElement body) =>
{
    var prompt = new StringBuilder();
    var images = new List<string>();
    foreach (var message in body.GetProperty("messages").EnumerateArray())
    {
        var content = message.GetProperty("content");
        if (content.ValueKind == JsonValueKind.String)
        {
            prompt.Append(content.GetString());
            continue;
        }
        foreach (var part in content.EnumerateArray())
        {
            if (part.GetProperty("type").GetString() == "text")
                prompt.Append(part.GetProperty("text").GetString());
            else if (part.GetProperty("type").GetString() == "image_url")
                images.Add(DescribeDataUrl(part.GetProperty("image_url").GetProperty("url").GetString()!));
        }
    }

    var answer = $"You said: {prompt}";
    for (var i = 0; i < images.Count; i++) answer += $"\nImage {i + 1}: {images[i]}";
    // The reply has no usage or created fields, unlike the real endpoint.
    return Results.Json(new
    {
        id = "chatcmpl-stub",
        @object = "chat.completion",
        model = body.TryGetProperty("model", out var model) ? model.GetString() : null,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
    });
});

app.MapPost("/v1/images/generations", (JsonElement body) =>
{
    var prompt = body.GetProperty("prompt").GetString() ?? "";
    // Options such as n, size and model are ignored, giving always one 256×256 PNG with created 0,
    // where the real API honours them and gives a Unix timestamp.
    return Results.Json(new { created = 0, data = new[] { new { b64_json = Convert.ToBase64String(DrawPng(prompt)) } } });
});

app.Run();

// "image/png, 640×480 pixels", from a data: URL's header and the image's own bytes.
static string DescribeDataUrl(string url)
{
    var comma = url.IndexOf(',');
    // An https image URL, which the real API fetches, is only reported here as not a data URL.
    if (!url.StartsWith("data:") || comma < 0) return "not a data URL";
    var mime = url[5..comma].Replace(";base64", "");
    var bytes = Convert.FromBase64String(url[(comma + 1)..]);
    var size = ReadSize(bytes);
    return size is { } s ? $"{mime}, {s.Width}×{s.Height} pixels" : $"{mime}, {bytes.Length} bytes of unknown size";
}

static (int Width, int Height)? ReadSize(byte[] b)
{
    int Be16(int i) => b[i] << 8 | b[i + 1];
    int Be32(int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

    if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
        return (Be32(16), Be32(20));
    if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
        return (b[6] | b[7] << 8, b[8] | b[9] << 8);
    if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
    {
        // JPEG: walk the segments to the first start-of-frame.
        var i = 2;
        while (i + 9 < b.Length && b[i] == 0xFF)
        {
            var marker = b[i + 1];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (Be16(i + 7), Be16(i + 5));
            i += 2 + Be16(i + 2);
        }
    }
    return null;
}

// 256×256: one horizontal band per word of the prompt, coloured from the word.
static byte[] DrawPng(string prompt)
{
    const int side = 256;
    var words = prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) words = [""];
    var raw = new byte[side * (side * 3 + 1)];
    for (var y = 0; y < side; y++)
    {
        var word = words[y * words.Length / side];
        var hash = word.Aggregate(17u, (h, c) => h * 31 + c);
        for (var x = 0; x < side; x++)
        {
            var o = y * (side * 3 + 1) + 1 + x * 3;
            raw[o] = (byte)(hash >> 16);
            raw[o + 1] = (byte)(hash >> 8);
            raw[o + 2] = (byte)(hash ^ (uint)x);
        }
    }

    using var png = new MemoryStream();
    png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
    var header = new byte[13];
    header[2] = side >> 8; header[3] = side & 0xFF; header[6] = side >> 8; header[7] = side & 0xFF;
    header[8] = 8; header[9] = 2; // 8-bit RGB
    Chunk(png, "IHDR", header);
    using (var data = new MemoryStream())
    {
        using (var z = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
        Chunk(png, "IDAT", data.ToArray());
    }
    Chunk(png, "IEND", []);
    return png.ToArray();
}

static void Chunk(Stream png, string type, byte[] data)
{
    var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
    png.Write([(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length]);
    png.Write(typed);
    var crc = 0xFFFFFFFFu;
    foreach (var b in typed)
    {
        crc ^= b;
        for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
    }
    crc ^= 0xFFFFFFFFu;
    png.Write([(byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc]);
}
