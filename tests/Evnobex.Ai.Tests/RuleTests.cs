/*
 * Table-driven checks of small rules: which OpenAI model ids fit each capability, which IP
 * addresses are blocked, how HTML is reduced to title, description, headings, paragraphs, images
 * and links, and how pasted keys are cut down to printable ASCII.
 */
using System.Net;
using Evnobex.Ai.Abstractions;
using Evnobex.Ai.OpenAi;
using Evnobex.Ai.Proxy.Tools;
using Evnobex.Components.AI;

namespace Evnobex.Ai.Tests;

public class RuleTests
{
    /// <summary>
    /// Matching ignores case. For text, realtime, speech, embedding, moderation and image model ids
    /// are excluded, while image generation accepts the gpt-image and dall-e ids but not gpt-4o.
    /// </summary>
    [Theory]
    [InlineData("gpt-4o", AiCapability.Text, true)]
    [InlineData("GPT-4o", AiCapability.Vision, true)]
    [InlineData("o1-preview", AiCapability.Text, true)]
    [InlineData("chatgpt-4o-latest", AiCapability.Text, true)]
    [InlineData("gpt-4o-realtime-preview", AiCapability.Text, false)]
    [InlineData("gpt-4o-mini-tts", AiCapability.Text, false)]
    [InlineData("text-embedding-3-large", AiCapability.Text, false)]
    [InlineData("omni-moderation-latest", AiCapability.Text, false)]
    [InlineData("gpt-image-1", AiCapability.Text, false)]
    [InlineData("gpt-image-1", AiCapability.ImageGeneration, true)]
    [InlineData("dall-e-3", AiCapability.ImageGeneration, true)]
    [InlineData("gpt-4o", AiCapability.ImageGeneration, false)]
    public void Chat_like_models_are_told_apart(string id, AiCapability capability, bool expected)
        => Assert.Equal(expected, OpenAiAiClientFactory.IsChatLikeModel(id, capability));

    [Theory]
    [InlineData("0.1.2.3", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("127.0.0.1", true)]
    [InlineData("169.254.169.254", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.255", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("100.64.0.1", true)]
    [InlineData("100.128.0.1", false)]
    [InlineData("192.168.0.1", true)]
    [InlineData("198.19.0.1", true)]
    [InlineData("224.0.0.1", true)]
    [InlineData("255.255.255.255", true)]
    [InlineData("8.8.8.8", false)]
    [InlineData("::ffff:10.0.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd00::1", true)]
    [InlineData("ff02::1", true)]
    [InlineData("2001:4860::8888", false)]
    public void Blocked_address_ranges(string address, bool blocked)
        => Assert.Equal(blocked, SsrfGuard.IsBlockedAddress(IPAddress.Parse(address)));

    [Fact]
    public void Html_is_extracted_into_structure_without_scripts_and_with_resolved_urls()
    {
        // The input covers a title with inner tags, an entity, a script holding markup, a style
        // block, an HTML comment, a whitespace-only paragraph, an image without src, and both
        // absolute and relative links.
        const string html = """
            <html><head><title> My <b>Page</b> </title>
            <meta property="og:description" content="Best &amp; only">
            <script>var secret = "<p>hidden</p>";</script><style>p{}</style></head>
            <body><!-- <h1>gone</h1> --><h2 class="x">Welcome   <i>home</i></h2>
            <p>First paragraph.</p><ul><li>Item</li></ul><p>   </p>
            <img src="/img/logo.png" alt="Logo"><img alt="no src">
            <a href="https://other.example/x">Other</a><a href='about'>About <b>us</b></a></body></html>
            """;

        var result = UrlContentExtractor.ParseHtml(html, "https://site.example/dir/page");

        Assert.True(result.Success);
        // Inner tags are dropped and the surrounding whitespace is trimmed.
        Assert.Equal("My Page", result.Title);
        Assert.Equal("Best & only", result.Description);
        var heading = Assert.Single(result.Headings);
        // Runs of whitespace collapse to a single space, and the heading keeps its level from h2.
        Assert.Equal((2, "Welcome home"), (heading.Level, heading.Text));
        // li text counts as a paragraph, and the whitespace-only p is dropped.
        Assert.Equal(new[] { "First paragraph.", "Item" }, result.Paragraphs);
        var image = Assert.Single(result.Images);
        Assert.Equal(("https://site.example/img/logo.png", "Logo"), (image.Url, image.Alt));
        // "about" resolves against the page's folder to …/dir/about, while "/img/logo.png"
        // resolves against the site root. An image without src is left out.
        Assert.Equal(new (string, string?)[] { ("https://other.example/x", "Other"), ("https://site.example/dir/about", "About us") },
            result.Links.Select(l => (l.Url, l.Text)));

        // Empty input does not throw; it returns a failed result with this message.
        Assert.Equal("Empty document.", UrlContentExtractor.ParseHtml("", "https://site.example/").Failure);
    }

    /// <summary>
    /// Everything outside printable ASCII is removed: the zero-width space, the non-breaking space,
    /// é, the tab, CR and LF. The leading space also disappears, and null gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(" sk-abc\u200B123\r\n", "sk-abc123")]
    [InlineData("sk-é\u00A0x\t", "sk-x")]
    [InlineData("  \n ", "")]
    [InlineData(null, "")]
    public void Pasted_keys_keep_only_printable_ascii(string? input, string expected)
        => Assert.Equal(expected, AsciiSanitizer.CleanAscii(input));
}
