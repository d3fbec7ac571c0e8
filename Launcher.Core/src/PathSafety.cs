using System.Diagnostics.CodeAnalysis;

namespace Launcher.Core;

/// <summary>Checks for names that come from outside and end up in a path.</summary>
public static class PathSafety
{
    /// <summary>
    /// True for one plain file-name segment: not blank, not "." or "..", with no path separator
    /// and no character that is invalid in a file name.
    /// </summary>
    public static bool IsSafeSegment([NotNullWhen(true)] string? segment) =>
        !string.IsNullOrWhiteSpace(segment)
        && segment is not ("." or "..")
        && segment.IndexOfAny(['/', '\\']) < 0
        && segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
