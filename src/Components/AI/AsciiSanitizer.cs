using System.Text;

namespace Evnobex.Components.AI;

public static class AsciiSanitizer
{
    /// <summary>
    /// Keeps only printable ASCII without spaces (0x21-0x7E), so a key pasted with stray
    /// whitespace, control, zero-width or other non-ASCII characters comes out clean; a blank
    /// paste becomes "".
    /// </summary>
    public static string CleanAscii(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var builder = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (c > ' ' && c < '\u007F') builder.Append(c);
        }
        return builder.ToString();
    }
}
