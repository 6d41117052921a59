/*
 * A fake OpenAI server that runs in-process. Tests plug the handler from Handler() into the
 * HttpClient factory. Each request then reaches Responder.SendAsync, which reads the body as text
 * and passes it to Answer. Answer records the path, the Authorization header and the parsed body
 * in Calls. It then returns either the Fixed reply or a canned JSON reply chosen by the request
 * path.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Evnobex.Ai.Tests;

/// <summary>
/// Answers the OpenAI REST calls in-process for the HttpClient factory, and records what each
/// request carried.
/// </summary>
internal sealed class FakeOpenAi
{
    public sealed record Call(string Path, string? Authorization, JsonElement Body);

    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==");

    public List<Call> Calls { get; } = new();

    /// <summary>When set, every request gets this status and body.</summary>
    public (HttpStatusCode Status, string Body)? Fixed { get; set; }

    public HttpMessageHandler Handler() => new Responder(this);

    private HttpResponseMessage Answer(HttpRequestMessage request, string body)
    {
        // A bodiless GET such as /v1/models gives a default JsonElement (ValueKind Undefined).
        // Clone makes the element independent of its JsonDocument, so Calls can keep it after the
        // document goes away.
        var json = body.Length > 0 ? JsonDocument.Parse(body).RootElement.Clone() : default;
        // Calls is a plain List, so adding to it is locked in case requests arrive concurrently.
        lock (Calls) Calls.Add(new Call(request.RequestUri!.AbsolutePath, request.Headers.Authorization?.ToString(), json));

        // The call is recorded before this check, so tests that use Fixed can still inspect the
        // request.
        if (Fixed is { } f) return Json(f.Status, f.Body);

        // The routes are matched on the request's AbsolutePath. A BaseUrl that joined to a doubled
        // slash would miss every route and get the 404 reply.
        return request.RequestUri!.AbsolutePath switch
        {
            "/v1/models" => Json(HttpStatusCode.OK,
                """{"data":[{"id":"gpt-4o"},{"id":"text-embedding-3-small"},{"id":"whisper-1"},{"id":"dall-e-3"},{"id":"gpt-image-1"},{"id":"o3-mini"}]}"""),
            "/v1/chat/completions" => Json(HttpStatusCode.OK, JsonSerializer.Serialize(new
            {
                choices = new[] { new { message = new { role = "assistant", content = "echo: " + json.GetProperty("messages")[0].GetProperty("content").ToString() }, finish_reason = "stop" } },
            })),
            "/v1/images/generations" => Json(HttpStatusCode.OK, JsonSerializer.Serialize(new { data = new[] { new { b64_json = Convert.ToBase64String(Png) } } })),
            _ => Json(HttpStatusCode.NotFound, """{"error":{"message":"no such route"}}"""),
        };
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class Responder(FakeOpenAi owner) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request without content is passed on as an empty body, which Answer records as a
            // default element.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            return owner.Answer(request, body);
        }
    }
}
