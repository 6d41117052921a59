namespace Evnobex.Components.Tools.Abstractions;

/// <summary>
/// What the URL fetch tool extracted from a page; on failure only Failure is set.
/// </summary>
public sealed record LandingPageCloneFetchResult(
    bool Success,
    string? Title,
    string? Description,
    IReadOnlyList<HeadingItem> Headings,
    IReadOnlyList<string> Paragraphs,
    IReadOnlyList<ImageItem> Images,
    IReadOnlyList<LinkItem> Links,
    string? Failure)
{
    public static LandingPageCloneFetchResult Fail(string reason) =>
        new(false, null, null, Array.Empty<HeadingItem>(), Array.Empty<string>(), Array.Empty<ImageItem>(), Array.Empty<LinkItem>(), reason);
}

public sealed record HeadingItem(int Level, string Text);

public sealed record ImageItem(string Url, string? Alt);

public sealed record LinkItem(string Url, string? Text);
