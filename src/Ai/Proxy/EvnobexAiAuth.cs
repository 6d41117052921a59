using Microsoft.AspNetCore.Http;

namespace Evnobex.Ai.Proxy;

/// <summary>
/// Keeps the caller's pasted per-vendor API keys between requests.
/// </summary>
public interface IEvnobexAiAuthResolver
{
    Task<IReadOnlyDictionary<string, string>> ReadAsync(HttpContext ctx);

    /// <summary>Stores <paramref name="apiKey"/> for <paramref name="vendor"/>; a blank key removes it.</summary>
    Task WriteAsync(HttpContext ctx, string vendor, string apiKey);

    Task ClearAsync(HttpContext ctx);
}

/// <summary>
/// One link of the credential chain, asked in ascending <see cref="Order"/>; the first
/// non-blank key wins.
/// </summary>
public interface ISubscriptionAuthProvider
{
    int Order { get; }

    /// <summary>The one vendor this provider answers for, or null for any vendor.</summary>
    string? Vendor { get; }

    Task<string?> GetCredentialAsync(HttpContext ctx, string vendor, CancellationToken ct = default);
}
