/*
 * Keeps a caller's pasted per-vendor API keys across requests by serialising them to JSON, sealing
 * the JSON with a data protector and storing it in one cookie. Reads prefer keys already written
 * during the current request, held in HttpContext.Items, over the incoming cookie, so a write
 * followed by a read in the same request sees the new value. Writes merge one vendor into the
 * current set and then reissue or delete the cookie.
 */
using System.Text.Json;
using Evnobex.Components.AI;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Evnobex.Ai.Proxy;

/// <summary>
/// Stores the caller's pasted per-vendor API keys as a JSON dictionary sealed by
/// <see cref="IDataProtector"/> in an HttpOnly cookie.
/// </summary>
internal sealed class SessionCookieAuthResolver : IEvnobexAiAuthResolver
{
    private const string CookieName = "evnobex-ai-auth";
    /// <summary>
    /// Purpose string for the protector; a value sealed under any other purpose fails to unprotect
    /// and reads as no keys.
    /// </summary>
    private const string ProtectorPurpose = "Evnobex.Ai.SessionKey.v1";

    private readonly IDataProtector _protector;
    private readonly EvnobexAiProxyOptions _options;

    public SessionCookieAuthResolver(IDataProtectionProvider dp, IOptions<EvnobexAiProxyOptions> options)
    {
        _protector = dp.CreateProtector(ProtectorPurpose);
        _options = options.Value;
    }

    public Task<IReadOnlyDictionary<string, string>> ReadAsync(HttpContext ctx)
    {
        // Keys written during this request are not on the request's cookie yet.
        if (ctx.Items.TryGetValue(CookieName, out var written) && written is IReadOnlyDictionary<string, string> writtenKeys)
            return Task.FromResult(writtenKeys);

        if (!ctx.Request.Cookies.TryGetValue(CookieName, out var sealedValue) || string.IsNullOrEmpty(sealedValue))
        {
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        try
        {
            var json = _protector.Unprotect(sealedValue);
            // Deserialisation uses the default comparer, so the result is copied into a
            // case-insensitive dictionary below, letting "OpenAI" and "openai" find the same key.
            var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>(keys, StringComparer.OrdinalIgnoreCase));
        }
        catch
        {
            // Tampered, expired or unreadable cookie — behave as if none was sent.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }
    }

    public async Task WriteAsync(HttpContext ctx, string vendor, string apiKey)
    {
        // Starts from ReadAsync so keys for other vendors are kept; a copy is taken because the
        // read result may be the dictionary stored in Items.
        var keys = new Dictionary<string, string>(await ReadAsync(ctx), StringComparer.OrdinalIgnoreCase);
        var cleaned = AsciiSanitizer.CleanAscii(apiKey);
        // A value that is empty after cleaning removes that vendor instead of storing a blank key.
        if (string.IsNullOrEmpty(cleaned))
            keys.Remove(vendor);
        else
            keys[vendor] = cleaned;

        ctx.Items[CookieName] = keys;

        // When the last vendor is removed, the cookie is deleted rather than sealing an empty
        // object.
        if (keys.Count == 0)
        {
            ctx.Response.Cookies.Delete(CookieName);
            return;
        }

        var sealedValue = _protector.Protect(JsonSerializer.Serialize(keys));
        ctx.Response.Cookies.Append(CookieName, sealedValue, BuildCookieOptions(ctx));
    }

    public Task ClearAsync(HttpContext ctx)
    {
        ctx.Response.Cookies.Delete(CookieName);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Secure follows the request scheme, so over plain http the flag is off; the expiry is
    /// computed at write time, so each write restarts the lifetime, 12 hours by default.
    /// </summary>
    private CookieOptions BuildCookieOptions(HttpContext ctx) => new()
    {
        HttpOnly = true,
        Secure = ctx.Request.IsHttps,
        SameSite = SameSiteMode.Lax,
        Path = "/",
        Expires = DateTimeOffset.UtcNow.Add(_options.CookieLifetime),
        IsEssential = true,
    };
}
