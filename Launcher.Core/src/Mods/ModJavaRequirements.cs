// Reads the Java-version requirement a mod declares in its fabric.mod.json, both for
// top-level jars and for the ones embedded inside them (Jar-in-Jar), so the client can
// detect a runtime the mods can't run on before launch.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace Launcher.Core.Mods;

public static class ModJavaRequirements
{
    private const int MaxNestingDepth = 2; // levels of embedded jars that are read

    // Top-level jars under [modsDir] whose own declaration — or one of the nested
    // ones — rejects [javaMajor]; their file names, for a warning or a hard block.
    public static IReadOnlyList<string> FindIncompatibleJars(string modsDir, int javaMajor)
    {
        List<string> bad = new();
        foreach (string jar in EnabledJars(modsDir))
        {
            // A jar is reported once, even if several of its constraints, whether top-level or
            // nested, reject javaMajor.
            if (ReadConstraints(jar).Any(c => !Accepts(c, javaMajor)))
            {
                bad.Add(Path.GetFileName(jar));
            }
        }

        return bad;
    }

    // Whether some top-level jar declares a constraint the current [javaMajor]
    // satisfies but a *higher* release (up to 25) would reject. Each release above
    // [javaMajor] is probed in turn; the first one the constraint rejects is the trigger.
    public static bool RejectsNewerThan(string modsDir, int javaMajor)
    {
        foreach (string jar in EnabledJars(modsDir))
        {
            foreach (IReadOnlyList<string> c in ReadConstraints(jar))
            {
                // Only constraints the current runtime satisfies count here — one that
                // already rejects [javaMajor] isn't about a newer release.
                if (!Accepts(c, javaMajor))
                {
                    continue;
                }

                // Probes every release from javaMajor + 1 through 25. For example, "<=17" with
                // javaMajor 17 is rejected by probe 18, so the method returns true. When javaMajor
                // is 25 or higher, the loop never runs.
                for (int probe = javaMajor + 1; probe <= 25; probe++)
                {
                    if (!Accepts(c, probe))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    // Whether [constraint] accepts an exact Java [major]. An empty constraint means
    // nothing was declared — nothing to check.
    public static bool Accepts(IReadOnlyList<string> constraint, int major) =>
        constraint.Count == 0 || constraint.Any(alt => AcceptsAll(alt, major));

    // A Fabric "||" alternative accepts [major] when every whitespace-separated
    // predicate in it does (they're AND-ed). Unrecognised predicates pass.
    private static bool AcceptsAll(string alternative, int major) =>
        alternative.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                   .All(p => AcceptsOne(p, major));

    private static bool AcceptsOne(string predicate, int major)
    {
        string p = predicate.Trim();
        if (p is "*" or "")
        {
            return true; // "*" / "" — any version
        }

        string op = "="; // bare number = same as "="
        // Order matters: two-character operators come before their one-character prefixes, or
        // ">=17" would be read as ">" followed by "=17".
        foreach (string pre in new[] { ">=", "<=", ">", "<", "=", "~", "^" })
        {
            if (p.StartsWith(pre, StringComparison.Ordinal))
            {
                op = pre;
                p = p[pre.Length..].Trim();
                break;
            }
        }

        // A predicate with no leading digit, such as a text placeholder, parses to nothing and is
        // let through rather than failing the jar.
        if (!int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var v))
        {
            // This keeps unreadable predicates from blocking launch.
            return true; // no leading number — don't misjudge
        }

        // Maps the legacy "1.x" form to its minor number, so "1.8" and ">=1.8" compare as 8. A
        // bare "1" has no "1." prefix and stays 1.
        if (v == 1 && p.StartsWith("1.", StringComparison.Ordinal)) // old "1.8" scheme → 8
        {
            if (int.TryParse(new string(p[2..].TakeWhile(char.IsDigit).ToArray()), out var minor))
            {
                v = minor;
            }
        }

        // "~" and "^" are treated like "=" here, so "~17" accepts only 17, not 18.
        return op switch
        {
            ">=" => major >= v,
            ">" => major > v,
            "<=" => major <= v,
            "<" => major < v,
            _ => major == v, // "=", "~", "^"
        };
    }

    private static IEnumerable<string> EnabledJars(string modsDir)
    {
        // A missing mods directory yields no jars, so both checks report nothing.
        if (!Directory.Exists(modsDir))
        {
            return Enumerable.Empty<string>();
        }

        // Only top-level jars; nested ones are read by ReadConstraints.
        return Directory.EnumerateFiles(modsDir, "*.jar", SearchOption.TopDirectoryOnly);
    }

    // The [depends]/[java] declarations in [jarPath]'s fabric.mod.json and, depth-
    // limited, in every jar it embeds (Jar-in-Jar). Each is a list of "||" alternatives
    // (one matching alternative clears the jar); a jar that declares none — or can't
    // be opened — yields nothing.
    public static IReadOnlyList<IReadOnlyList<string>> ReadConstraints(string jarPath)
    {
        List<IReadOnlyList<string>> into = new();
        // A jar that cannot be opened contributes no constraints, so it is neither flagged nor
        // counted as rejecting a newer release.
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(jarPath);
            Collect(zip, 0, into);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // not a readable jar — nothing to gate it on
        }

        return into;
    }

    private static void Collect(ZipArchive zip, int depth, List<IReadOnlyList<string>> into)
    {
        ZipArchiveEntry? meta = zip.GetEntry("fabric.mod.json");
        if (meta is not null)
        {
            IReadOnlyList<string>? c = ParseJavaConstraint(meta);
            if (c is not null)
            {
                into.Add(c);
            }
        }

        // Depth 0 is the top-level jar, so embedded jars are opened at depths 1 and 2. A jar found
        // at depth 2 still has its own fabric.mod.json read, but the jars inside it are not
        // opened.
        if (depth >= MaxNestingDepth)
        {
            return;
        }

        foreach (ZipArchiveEntry e in zip.Entries)
        {
            // Only entries under META-INF/jars/ are opened. The prefix match is case-sensitive,
            // but the ".jar" suffix match ignores case.
            if (!e.FullName.StartsWith("META-INF/jars/", StringComparison.Ordinal) ||
                !e.FullName.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                using MemoryStream ms = new(); // ZipArchive wants a seekable stream
                using (Stream es = e.Open())
                {
                    es.CopyTo(ms);
                }

                // Rewinds the stream after the copy so the nested archive reads from the start
                // rather than from the end.
                ms.Position = 0;
                using ZipArchive nested = new(ms, ZipArchiveMode.Read);
                Collect(nested, depth + 1, into);
            }
            catch (InvalidDataException)
            {
                // a bad nested entry just contributes nothing
            }
        }
    }

    // The "java" alternatives under fabric.mod.json's [depends], given as a string or
    // an array of strings. Null when there's no [depends], no [java] key, or the file
    // can't be parsed.
    private static IReadOnlyList<string>? ParseJavaConstraint(ZipArchiveEntry meta)
    {
        try
        {
            using Stream s = meta.Open();
            using JsonDocument doc = JsonDocument.Parse(s, Lenient);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("depends", out JsonElement depends) ||
                depends.ValueKind != JsonValueKind.Object ||
                !depends.TryGetProperty("java", out JsonElement java))
            {
                return null;
            }

            // A non-string element of an array is dropped. An array with no string elements gives
            // an empty list, and Accepts treats an empty list as accepting every version.
            return java.ValueKind switch
            {
                JsonValueKind.Array => java.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString() ?? "*")
                    .ToArray(),
                JsonValueKind.String => new[] { java.GetString() ?? "*" },
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Comments and trailing commas are allowed so that a hand-edited fabric.mod.json does not drop
    /// its constraint. Other malformed JSON still makes ParseJavaConstraint return null.
    /// </summary>
    private static readonly JsonDocumentOptions Lenient = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };
}
