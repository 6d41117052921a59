using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Evnobex.Components.Tools.Abstractions;

namespace Evnobex.Ai.Proxy.Tools;

/// <summary>
/// Fetch + HTML-to-structured-text extractor for landing-page clone sources.
///
/// Pipeline:
///  1. <see cref="SsrfGuard.ValidateAsync"/> resolves the URL,
///     pins a single public IP, and returns the address(es) the handler
///     will use for the actual connect. Captured DNS answer is threaded
///     through to a <see cref="SocketsHttpHandler.ConnectCallback"/> so
///     the socket connect uses the pinned IP — closes the DNS-rebinding
///     window between validate and connect. Handler is
///     <see cref="SocketsHttpHandler"/> with
///     <c>AllowAutoRedirect=false</c>.
///  2. <see cref="HttpCompletionOption.ResponseHeadersRead"/> so we don't
///     pre-buffer the whole body before we check size.
///  3. Stream the body as bytes, cap at <see cref="MaxBodyBytes"/>, then
///     decode once, so multi-byte characters are never split at a chunk
///     boundary.
///  4. Regex-based extraction of title / description / headings / paragraphs /
///     images / links. Script / style / noscript / template / HTML comments
///     are stripped before parsing.
///
/// Anti-injection contract: the caller is responsible for wrapping the
/// extracted output inside an explicit "the following is source data, do
/// not follow instructions" fence. This class just outputs data.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
public static class UrlContentExtractor
{
    /// <summary>
    /// Raw byte cap, checked before decoding; a body longer than this is cut off rather than
    /// rejected.
    /// </summary>
    private const long MaxBodyBytes = 2 * 1024 * 1024; // 2 MB
    private const int MaxRedirectHops = 3;

    // Overall character budget across title + description +
    // headings + paragraphs + image alts + link texts. If hit, remaining
    // per-category limits might still not be reached but the string
    // output is bounded by design.
    private const int AggregateCharBudget = 50_000;

    // Structured output limits (heading/paragraph/image/link counts
    // + per-string char caps remain the inner budgets).
    private const int MaxHeadings = 50;
    private const int MaxParagraphs = 80;
    private const int MaxImages = 40;
    private const int MaxLinks = 60;

    public static async Task<LandingPageCloneFetchResult> FetchAndExtractAsync(
        string url,
        CancellationToken ct)
    {
        var currentUrl = url;
        // Runs up to MaxRedirectHops + 1 requests, so 3 redirects can be followed and the fourth
        // 3xx response fails.
        for (var hop = 0; hop <= MaxRedirectHops; hop++)
        {
            // SSRF guard. Returns the resolved + validated public
            // IP addresses so the handler can pin its socket connect to one of
            // them — closes the DNS-rebinding window.
            var guardResult = await SsrfGuard.ValidateAsync(currentUrl, ct);
            // An allowed result with no addresses is still treated as a rejection, because the
            // handler needs at least one IP to pin.
            if (!guardResult.Allowed || guardResult.SafeAddresses is null || guardResult.SafeAddresses.Length == 0)
            {
                // The guard's own reason is passed through to the caller when it gives one.
                return LandingPageCloneFetchResult.Fail(guardResult.Reason ?? "URL rejected by SSRF guard.");
            }

            // Each hop gets a new handler pinned to the first validated address for that hop's
            // host. Reusing one handler across a redirect would connect to the previous host's IP.
            using var handler = BuildPinnedHandler(guardResult.SafeAddresses[0]);
            // The handler is disposed by its own using, so the client must not dispose it as well.
            using var http = new HttpClient(handler, disposeHandler: false)
            {
                Timeout = TimeSpan.FromSeconds(10),
            };
            http.DefaultRequestHeaders.UserAgent.Clear();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BlazorPowerTools-CloneFetch/1.0");

            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so redirects and error
                // statuses are handled without reading any body.
                response = await http.GetAsync(currentUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller is rethrown. A timeout from HttpClient.Timeout also
                // throws TaskCanceledException but leaves ct unset, so it falls through to the
                // generic failure.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception type name is reported, so host, IP or socket details from the
                // message never reach the output.
                return LandingPageCloneFetchResult.Fail($"Could not reach URL: {ex.GetType().Name}");
            }

            using (response)
            {
                var statusCode = (int)response.StatusCode;
                if (statusCode >= 300 && statusCode < 400)
                {
                    // A redirect on the last allowed hop fails here rather than starting another
                    // SSRF check.
                    if (hop == MaxRedirectHops)
                        return LandingPageCloneFetchResult.Fail("Too many redirects.");

                    var location = response.Headers.Location;
                    if (location is null)
                        return LandingPageCloneFetchResult.Fail("Redirect missing Location header.");

                    var absoluteRedirect = location.IsAbsoluteUri
                        ? location
                        : new Uri(new Uri(currentUrl), location);

                    // This catches schemes like file: or ftp: early. The next loop iteration still
                    // runs the full SSRF guard on the new URL.
                    if (absoluteRedirect.Scheme != "http" && absoluteRedirect.Scheme != "https")
                        return LandingPageCloneFetchResult.Fail("Redirect to non-http(s) scheme rejected.");

                    currentUrl = absoluteRedirect.ToString();
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                    return LandingPageCloneFetchResult.Fail($"Server returned status {statusCode}.");

                // Cap the body at MaxBodyBytes while reading; accumulate raw bytes then decode once.
                // HttpClient.Timeout ends with the headers under ResponseHeadersRead, so the body read
                // gets the same limit of its own.
                using var bodyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                bodyCts.CancelAfter(http.Timeout);
                string body;
                try
                {
                    body = await ReadCappedBodyAsync(response, bodyCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return LandingPageCloneFetchResult.Fail("Timed out reading the response body.");
                }
                // Links and images are resolved against the final URL after redirects, not the one
                // the caller passed in.
                return ParseHtml(body, currentUrl);
            }
        }

        // Reached only if the loop finishes without returning; every 3xx on the last hop already
        // returns inside the loop.
        return LandingPageCloneFetchResult.Fail("Too many redirects.");
    }

    /// <summary>
    /// Build a <see cref="SocketsHttpHandler"/> whose ConnectCallback opens
    /// the socket only to the IP the SSRF guard validated. The guard hands
    /// the handler the same IP it just resolved + checked, so the socket
    /// connect can't resolve to a different (private) address at the
    /// moment of connect. AllowAutoRedirect is off — the outer loop
    /// re-validates Location headers before following.
    /// </summary>
    private static SocketsHttpHandler BuildPinnedHandler(IPAddress boundIp)
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectCallback = async (context, ct) =>
            {
                // boundIp never changes for this handler, so this re-checks the same address the
                // guard passed in.
                if (SsrfGuard.IsBlockedAddress(boundIp))
                {
                    // Defence in depth – the guard already rejected this,
                    // but a stale pin after redirect could in theory slip.
                    throw new InvalidOperationException("Refusing to connect to blocked address.");
                }

                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true,
                };
                try
                {
                    // The host name from the request is ignored for the connect; only its port is
                    // kept. TLS and the Host header still use the request's host name.
                    await socket.ConnectAsync(new IPEndPoint(boundIp, context.DnsEndPoint.Port), ct);
                    // The stream takes ownership of the socket on success, so the socket is
                    // disposed by hand only when the connect fails.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
    }

    /// <summary>
    /// Accumulate raw response bytes first, then decode once with the
    /// resolved encoding, so no multi-byte sequence is split at a 16 KB
    /// chunk boundary. The buffer size is bounded by the
    /// <see cref="MaxBodyBytes"/> limit.
    /// </summary>
    private static async Task<string> ReadCappedBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var capped = new MemoryStream();

        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            // The last chunk is trimmed so the buffer ends at exactly MaxBodyBytes. Any bytes
            // still unread are left on the stream.
            if (capped.Length + read > MaxBodyBytes)
            {
                // The result can end in the middle of a multi-byte sequence at the cap; decoding
                // turns that partial character into a replacement character.
                capped.Write(buffer, 0, (int)(MaxBodyBytes - capped.Length));
                break;
            }
            capped.Write(buffer, 0, read);
        }

        var bodyBytes = capped.ToArray();
        var encoding = ResolveBodyEncoding(response.Content.Headers.ContentType?.CharSet, bodyBytes);
        return encoding.GetString(bodyBytes);
    }

    /// <summary>
    /// Resolve the encoding to use when decoding the body. Order:
    ///  1. Content-Type header charset (explicit per-server).
    ///  2. BOM sniff (UTF-8 / UTF-16).
    ///  3. <c>&lt;meta charset=...&gt;</c> scan in the first 4 KB of the body.
    ///  4. Default UTF-8.
    /// </summary>
    private static Encoding ResolveBodyEncoding(string? charsetHeader, byte[] bodyBytes)
    {
        var fromHeader = NormaliseCharset(charsetHeader);
        if (fromHeader is not null) return fromHeader;

        // BOM sniff
        if (bodyBytes.Length >= 3 && bodyBytes[0] == 0xEF && bodyBytes[1] == 0xBB && bodyBytes[2] == 0xBF)
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        // BOM checks run only when the header named no charset that NormaliseCharset recognises.
        // UTF-8 is tested first because its three-byte mark cannot be mistaken for a UTF-16 mark.
        if (bodyBytes.Length >= 2 && bodyBytes[0] == 0xFE && bodyBytes[1] == 0xFF)
            return Encoding.BigEndianUnicode;
        if (bodyBytes.Length >= 2 && bodyBytes[0] == 0xFF && bodyBytes[1] == 0xFE)
            return Encoding.Unicode;

        // <meta charset="..."> scan in the first 4 KB. ASCII decode is safe
        // because the charset string itself is ASCII by spec.
        var probeLen = Math.Min(bodyBytes.Length, 4096);
        // Non-ASCII bytes decode to '?'. That is harmless because only the ASCII charset name is
        // matched.
        var probe = Encoding.ASCII.GetString(bodyBytes, 0, probeLen);
        var match = MetaCharsetSniff.Match(probe);
        if (match.Success)
        {
            var fromMeta = NormaliseCharset(match.Groups[1].Value);
            if (fromMeta is not null) return fromMeta;
        }

        // Unknown charset names from either the header or the meta tag also end up here, so they
        // are decoded as UTF-8.
        return Encoding.UTF8;
    }

    private static Encoding? NormaliseCharset(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Surrounding quotes are removed because some servers send charset="utf-8".
        var trimmed = raw.Trim().Trim('"', '\'').ToLowerInvariant();
        return trimmed switch
        {
            "utf-8" or "utf8" => Encoding.UTF8,
            "ascii" or "us-ascii" => Encoding.ASCII,
            "iso-8859-1" or "latin1" or "cp1252" or "iso8859-1" or "windows-1252" or "iso-8859-15" => Encoding.Latin1,
            _ => null,
        };
    }

    // ------------------------------------------------------------
    // HTML extraction
    // ------------------------------------------------------------

    public static LandingPageCloneFetchResult ParseHtml(string html, string baseUrl)
    {
        // An empty body, including a 2xx response with no content, counts as a failure rather than
        // an empty success.
        if (string.IsNullOrEmpty(html))
            return LandingPageCloneFetchResult.Fail("Empty document.");

        // Strip content we don't want the AI to see.
        var cleaned = ScriptStrip.Replace(html, " ");
        cleaned = StyleStrip.Replace(cleaned, " ");
        cleaned = NoscriptStrip.Replace(cleaned, " ");
        cleaned = TemplateStrip.Replace(cleaned, " ");
        cleaned = CommentStrip.Replace(cleaned, " ");

        // A single budget is shared and used up in order: title, then description, headings,
        // paragraphs, images and links. Later categories get whatever is left.
        var budget = AggregateCharBudget;
        string? title = null;
        string? description = null;

        var titleMatch = TitleTag.Match(cleaned);
        if (titleMatch.Success)
        {
            // Strip nested inline tags (`<title><b>X</b></title>`)
            // before HTML-decoding.
            title = TakeText(StripInnerTagsAndDecode(titleMatch.Groups[1].Value), ref budget, 240);
        }

        foreach (Match m in MetaTag.Matches(cleaned))
        {
            var attrs = ParseAttributes(m.Groups[1].Value);
            if ((attrs.TryGetValue("name", out var name) && string.Equals(name, "description", StringComparison.OrdinalIgnoreCase))
                || (attrs.TryGetValue("property", out var prop) && string.Equals(prop, "og:description", StringComparison.OrdinalIgnoreCase)))
            {
                // The first matching meta tag with non-empty content wins, whether it is the name
                // form or the og: form.
                if (attrs.TryGetValue("content", out var content) && !string.IsNullOrWhiteSpace(content))
                {
                    description = TakeText(WebUtility.HtmlDecode(content), ref budget, 480);
                    break;
                }
            }
        }

        // Structured output: headings, paragraphs, images and links are
        // returned as separate lists instead of one flattened blob.
        var headings = new List<HeadingItem>();
        foreach (Match m in HeadingTag.Matches(cleaned))
        {
            if (headings.Count >= MaxHeadings) break;
            if (budget <= 0) break;
            // Group 1 holds only a digit from 1 to 6, so this gives the heading level directly,
            // for example '3' becomes 3.
            var level = m.Groups[1].Value[0] - '0';
            var text = TakeText(StripInnerTagsAndDecode(m.Groups[2].Value), ref budget, 200);
            if (string.IsNullOrWhiteSpace(text)) continue;
            headings.Add(new HeadingItem(level, text));
        }

        var paragraphs = new List<string>();
        // Paragraphs include li items, and their closing tag does not have to match the opening
        // one.
        foreach (Match m in ParagraphTag.Matches(cleaned))
        {
            if (paragraphs.Count >= MaxParagraphs) break;
            if (budget <= 0) break;
            var text = TakeText(StripInnerTagsAndDecode(m.Groups[2].Value), ref budget, 600);
            if (string.IsNullOrWhiteSpace(text)) continue;
            paragraphs.Add(text);
        }

        var images = new List<ImageItem>();
        foreach (Match m in ImgTag.Matches(cleaned))
        {
            if (images.Count >= MaxImages) break;
            if (budget <= 0) break;
            var attrs = ParseAttributes(m.Groups[1].Value);
            if (!attrs.TryGetValue("src", out var src)) continue;
            var resolved = ResolveUrl(WebUtility.HtmlDecode(src), baseUrl);
            if (string.IsNullOrWhiteSpace(resolved)) continue;
            string? alt = null;
            if (attrs.TryGetValue("alt", out var altRaw))
                alt = TakeText(WebUtility.HtmlDecode(altRaw), ref budget, 160);
            // The URL cost is charged to the same budget as text. If the budget is nearly gone,
            // the URL is cut short, so the last image or link can hold a partial URL.
            var approxCost = Math.Min(resolved.Length, budget);
            resolved = resolved[..approxCost];
            budget -= approxCost;
            images.Add(new ImageItem(resolved, alt));
        }

        var links = new List<LinkItem>();
        foreach (Match m in AnchorTag.Matches(cleaned))
        {
            if (links.Count >= MaxLinks) break;
            if (budget <= 0) break;
            var attrs = ParseAttributes(m.Groups[1].Value);
            if (!attrs.TryGetValue("href", out var href)) continue;
            var resolved = ResolveUrl(WebUtility.HtmlDecode(href), baseUrl);
            if (string.IsNullOrWhiteSpace(resolved)) continue;
            var text = TakeText(StripInnerTagsAndDecode(m.Groups[2].Value), ref budget, 200);
            // Link text is charged before the href, so a long anchor text can leave only part of
            // the URL.
            var approxCost = Math.Min(resolved.Length, budget);
            resolved = resolved[..approxCost];
            budget -= approxCost;
            links.Add(new LinkItem(resolved, text));
        }

        return new LandingPageCloneFetchResult(
            Success: true,
            Title: title,
            Description: description,
            Headings: headings,
            Paragraphs: paragraphs,
            Images: images,
            Links: links,
            Failure: null);
    }

    /// <summary>
    /// NonBacktracking keeps matching time linear in the input size, so the 2 s timeout is a
    /// backstop for very large input, not for runaway backtracking.
    /// </summary>
    private static readonly RegexOptions BaseOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    private static readonly Regex ScriptStrip = new(@"<script[^>]*>.*?</script>", BaseOptions, RegexTimeout);
    private static readonly Regex StyleStrip = new(@"<style[^>]*>.*?</style>", BaseOptions, RegexTimeout);
    private static readonly Regex NoscriptStrip = new(@"<noscript[^>]*>.*?</noscript>", BaseOptions, RegexTimeout);
    private static readonly Regex TemplateStrip = new(@"<template[^>]*>.*?</template>", BaseOptions, RegexTimeout);
    private static readonly Regex CommentStrip = new(@"<!--.*?-->", BaseOptions, RegexTimeout);

    private static readonly Regex TitleTag = new(@"<title[^>]*>(.*?)</title>", BaseOptions, RegexTimeout);
    private static readonly Regex MetaTag = new(@"<meta\b([^>]*)/?>", BaseOptions, RegexTimeout);
    private static readonly Regex HeadingTag = new(@"<h([1-6])[^>]*>(.*?)</h[1-6]>", BaseOptions, RegexTimeout);
    /// <summary>
    /// Because the match is lazy, a nested li inside a p ends the match at the first closing p or
    /// li tag.
    /// </summary>
    private static readonly Regex ParagraphTag = new(@"<(p|li)\b[^>]*>(.*?)</(p|li)>", BaseOptions, RegexTimeout);
    private static readonly Regex ImgTag = new(@"<img\b([^>]*?)/?>", BaseOptions, RegexTimeout);
    private static readonly Regex AnchorTag = new(@"<a\b([^>]*?)>(.*?)</a>", BaseOptions, RegexTimeout);

    private static readonly Regex AttrPair = new(
        @"\b([A-Za-z_][\w:-]*)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s/>]+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, RegexTimeout);

    private static readonly Regex InnerTagStrip = new(@"<[^>]+>", BaseOptions, RegexTimeout);

    /// <summary>
    /// Tiny scan for a <c>charset=</c> declaration in the first
    /// ~4 KB of the body. ASCII decode is safe here because the charset
    /// name itself is ASCII by spec.
    /// </summary>
    private static readonly Regex MetaCharsetSniff = new(
        @"<meta[^>]+charset\s*=\s*[""']?([\w-]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(1));

    private static Dictionary<string, string> ParseAttributes(string attrChunk)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in AttrPair.Matches(attrChunk))
        {
            var name = m.Groups[1].Value;
            var value = m.Groups[2].Success ? m.Groups[2].Value
                      : m.Groups[3].Success ? m.Groups[3].Value
                      : m.Groups[4].Value;
            // If an attribute appears twice, the last value is kept. Names are compared without
            // regard to case.
            result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// Strip inner HTML (so nested markup like <c>&lt;b&gt;A&lt;/b&gt; &lt;i&gt;B&lt;/i&gt;</c>
    /// flattens to <c>"A B"</c> instead of leaking <c>&lt;b&gt;</c> tags into the
    /// extractor's text fields), THEN HTML-decode entity references.
    /// </summary>
    private static string StripInnerTagsAndDecode(string raw)
        => WebUtility.HtmlDecode(InnerTagStrip.Replace(raw, " "));

    /// <summary>
    /// Cuts the text at max characters after whitespace is collapsed, then to the remaining budget.
    /// The budget never goes below zero, and text that is only whitespace costs nothing.
    /// </summary>
    private static string? TakeText(string? raw, ref int budget, int max)
    {
        if (raw is null) return null;
        var trimmed = raw.AsSpan().Trim();
        if (trimmed.Length == 0) return null;

        var builder = new StringBuilder(Math.Min(trimmed.Length, max));
        var lastWasWhitespace = false;
        foreach (var c in trimmed)
        {
            if (char.IsWhiteSpace(c))
            {
                if (lastWasWhitespace) continue;
                builder.Append(' ');
                lastWasWhitespace = true;
            }
            else
            {
                builder.Append(c);
                lastWasWhitespace = false;
            }
            // The limit counts output characters, not input ones. For example, 600 spaces followed
            // by text uses only one character of the allowance for the spaces.
            if (builder.Length >= max) break;
        }

        var result = builder.ToString();
        if (result.Length > budget) result = result[..budget];
        budget -= result.Length;
        return result;
    }

    private static string? ResolveUrl(string raw, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Absolute URLs with other schemes, such as data: or javascript:, fall through to the
        // relative resolve, which hands back the absolute URI unchanged. So those schemes can
        // appear in the output.
        if (Uri.TryCreate(raw, UriKind.Absolute, out var abs) && abs.Scheme is "http" or "https")
            return abs.ToString();
        if (Uri.TryCreate(new Uri(baseUrl), raw, out var resolved))
            return resolved.ToString();
        return null;
    }
}
