/*
 * Checks catalog ids and project names against one lowercase pattern.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace Launcher.Core.Catalog;

/// <summary>The rule for catalog ids and projects: <c>^[a-z0-9][a-z0-9._-]{1,63}$</c>.</summary>
public static partial class CatalogIdentifier
{
    /// <summary>
    /// \z rejects a trailing newline that $ would let through; one first character plus 1 to 63
    /// more allows 2 to 64 characters.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{1,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static bool IsValid([NotNullWhen(true)] string? value) => value is not null && Pattern().IsMatch(value);
}
