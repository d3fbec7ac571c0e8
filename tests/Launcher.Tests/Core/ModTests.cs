/*
 * Tests three mod-side checks: Java version requirements read from jars, validation and choice of
 * mod index entries, and fetching that index over HTTP with a time-based cache. Jars are built in
 * memory as zip archives and written to a temporary directory that Dispose deletes. Index entries
 * come from a helper whose defaults pass every rule, so each case changes one field to trigger one
 * rejection reason.
 */
using System.IO.Compression;
using System.Net;
using Launcher.Core.Mods;

namespace Launcher.Tests.Core;

public sealed class ModTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own empty
    /// directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes an optional fabric.mod.json entry and an optional nested entry holding another jar's
    /// bytes. Each entry stream is closed by its own using before the archive is disposed. The
    /// archive must be disposed before ToArray so that its central directory is in the buffer.
    /// </summary>
    private static byte[] Jar(string? fabricModJson, (string Name, byte[] Bytes)? nested = null)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            if (fabricModJson is not null)
                using (var writer = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open())) writer.Write(fabricModJson);
            if (nested is { } inner)
                using (var stream = zip.CreateEntry(inner.Name).Open()) stream.Write(inner.Bytes);
        }
        return buffer.ToArray();
    }

    [Fact]
    public void JavaRequirementsAreReadFromJarsAndTheirNestedJars()
    {
        // The requirement JSON has a trailing comma and a trailing comment, so the reader is
        // expected to tolerate both. broken.jar is not a zip and array.jar has a non-object root;
        // both are expected to be skipped without an exception.
        File.WriteAllBytes(Path.Combine(_dir, "modern.jar"), Jar("""{"depends":{"java":">=21",}} // trailing"""));
        File.WriteAllBytes(Path.Combine(_dir, "legacy.jar"), Jar(null, ("META-INF/jars/old.jar", Jar("""{"depends":{"java":["<=17"]}}"""))));
        File.WriteAllBytes(Path.Combine(_dir, "broken.jar"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(_dir, "array.jar"), Jar("""["not","an","object"]"""));

        // With Java 17 only modern.jar fails, because it needs 21 or newer. With 21 only
        // legacy.jar fails, because its nested jar caps Java at 17. A missing directory yields an
        // empty result.
        Assert.Equal(["modern.jar"], ModJavaRequirements.FindIncompatibleJars(_dir, 17));
        Assert.Equal(["legacy.jar"], ModJavaRequirements.FindIncompatibleJars(_dir, 21));
        Assert.True(ModJavaRequirements.RejectsNewerThan(_dir, 17));
        Assert.False(ModJavaRequirements.RejectsNewerThan(_dir, 21));
        Assert.Empty(ModJavaRequirements.FindIncompatibleJars(Path.Combine(_dir, "missing"), 8));
    }

    [Fact]
    public void ConstraintAlternativesAndPredicates()
    {
        // Separate strings are alternatives, and space-separated parts inside one string must all
        // hold: 21 matches the second string, 17 matches neither. ~17 rejects 18. An unresolved
        // placeholder and an empty list accept any version.
        Assert.True(ModJavaRequirements.Accepts([">=1.8 <=11", "21"], 21));
        Assert.False(ModJavaRequirements.Accepts([">=1.8 <=11", "21"], 17));
        Assert.False(ModJavaRequirements.Accepts(["~17"], 18));
        Assert.True(ModJavaRequirements.Accepts(["${java}"], 8));
        Assert.True(ModJavaRequirements.Accepts([], 8));
    }

    /// <summary>
    /// The defaults pass every check: a parseable version, a 40-character hex SHA-1 in mixed case,
    /// a .jar file name, and an https URL on the CDN host under the project's folder whose last
    /// segment is the escaped file name.
    /// </summary>
    private static PellaTiaModIndexEntry Entry(
        string version, string mc = "1.21.1", string loader = "fabric", string? file = null, string? url = null,
        string sha1 = "0123456789abcdef0123456789ABCDEF01234567", string? sha512 = null)
    {
        file ??= $"essentials-{version}.jar";
        return new(version, [mc], loader, "0.16", file, url ?? $"https://{PellaTiaMods.CdnHost}/mods/pellatia-essentials/{Uri.EscapeDataString(file)}",
            1, sha1, sha512, null, null);
    }

    [Fact]
    public void InstallableEntriesPassEveryCheckInOrder()
    {
        const string project = PellaTiaMods.Essentials;
        // Returns the rejection reason, or an empty string when the entry is installable.
        string Reason(PellaTiaModIndexEntry entry) => PellaTiaModIndexRules.IsInstallable(project, entry, out var reason) ? "" : reason;

        // A file name with a space must match its escaped form in the URL, and pre-release and
        // build suffixes are accepted. When both the version and the SHA-1 are bad, the reason is
        // bad_version, so the version is checked first.
        Assert.Equal("", Reason(Entry("1.0.0-beta+3", file: "a b.jar")));
        Assert.Equal("bad_version", Reason(Entry("one", sha1: "x")));
        Assert.Equal("no_sha1", Reason(Entry("1.0.0", sha1: "abc")));
        Assert.Equal("bad_sha512", Reason(Entry("1.0.0", sha512: "abc")));
        Assert.Equal("bad_file", Reason(Entry("1.0.0", file: "..")));
        Assert.Equal("bad_file", Reason(Entry("1.0.0", file: "a.zip")));
        // The URL must use https, sit under this project's folder, have no query, and end with the
        // entry's own file name.
        Assert.Equal("bad_url", Reason(Entry("1.0.0", url: $"http://{PellaTiaMods.CdnHost}/mods/pellatia-essentials/essentials-1.0.0.jar")));
        Assert.Equal("bad_url", Reason(Entry("1.0.0", url: $"https://{PellaTiaMods.CdnHost}/mods/other/essentials-1.0.0.jar")));
        Assert.Equal("bad_url", Reason(Entry("1.0.0", url: $"https://{PellaTiaMods.CdnHost}/mods/pellatia-essentials/essentials-1.0.0.jar?x=1")));
        Assert.Equal("bad_url", Reason(Entry("1.0.0", url: $"https://{PellaTiaMods.CdnHost}/mods/pellatia-essentials/other.jar")));
    }

    [Fact]
    public void PickAndUpdateChooseTheNewestMatchingEntry()
    {
        // The versions are out of order. The index also holds one version for another game
        // version, one for another loader, and one whose empty SHA-1 fails validation.
        var index = new PellaTiaModIndex(1, PellaTiaMods.Essentials, "pellatia",
            [Entry("1.0.0"), Entry("1.2.0"), Entry("1.1.0"), Entry("2.0.0", mc: "1.20.1"), Entry("3.0.0", loader: "quilt"), Entry("9.0.0", sha1: "")]);

        // With no pin, the newest eligible version, 1.2.0, is chosen, and the loader matches
        // without case. A pin returns that version, and a pin to the invalid 9.0.0 returns null.
        // The game version must match exactly, so 1.21 finds nothing.
        Assert.Equal("1.2.0", PellaTiaModIndexRules.PickFor(index.Project, index, "1.21.1", "FABRIC", null)?.Version);
        Assert.Equal("1.1.0", PellaTiaModIndexRules.PickFor(index.Project, index, "1.21.1", "fabric", "1.1.0")?.Version);
        Assert.Null(PellaTiaModIndexRules.PickFor(index.Project, index, "1.21.1", "fabric", "9.0.0"));
        Assert.Null(PellaTiaModIndexRules.PickFor(index.Project, index, "1.21", "fabric", null));
        // An update is offered only when the newest valid entry is newer than the installed
        // version. 1.1.0-rc.1 gets 1.2.0, while 1.2.0 and an unparseable version get nothing.
        Assert.Equal("1.2.0", PellaTiaModIndexRules.FindUpdate(index.Project, index, "1.21.1", "fabric", "1.1.0-rc.1")?.Version);
        Assert.Null(PellaTiaModIndexRules.FindUpdate(index.Project, index, "1.21.1", "fabric", "1.2.0"));
        Assert.Null(PellaTiaModIndexRules.FindUpdate(index.Project, index, "1.21.1", "fabric", "unknown"));
    }

    /// <summary>
    /// A minimal one-version index; the envelope test swaps its modId to make the check fail.
    /// </summary>
    private const string IndexJson = """{"schema":1,"project":"pellatia-essentials","modId":"pellatia","versions":[{"version":"1.0.0","minecraft":["1.21.1"],"loader":"fabric","file":"e.jar","url":"u","size":1,"sha1":"s"}]}""";

    [Fact]
    public async Task IndexIsFetchedFromTheCdnAndCachedForTheTtl()
    {
        var now = DateTimeOffset.UnixEpoch;
        var handler = new RecordingHandler(HttpStatusCode.OK, IndexJson);
        var client = new PellaTiaModIndexClient(new HttpClient(handler), () => now);

        var index = await client.GetIndexAsync(PellaTiaMods.Essentials);
        // One second inside CacheTtl, the same instance comes back without a request. At exactly
        // the TTL a new request goes out, which is why two requests are recorded.
        now += PellaTiaModIndexClient.CacheTtl - TimeSpan.FromSeconds(1);
        Assert.Same(index, await client.GetIndexAsync(PellaTiaMods.Essentials));
        now += TimeSpan.FromSeconds(1);
        await client.GetIndexAsync(PellaTiaMods.Essentials);

        Assert.Equal("1.0.0", index.Versions[0].Version);
        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal(PellaTiaMods.IndexUrl(PellaTiaMods.Essentials), handler.Requests[0].Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task IndexIsRefusedForAWrongEnvelopeOrAProjectOffTheAllowlist()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, IndexJson.Replace("\"modId\":\"pellatia\"", "\"modId\":\"other\""));
        var client = new PellaTiaModIndexClient(new HttpClient(handler));

        // A mismatched modId throws InvalidDataException after the fetch. A project off the
        // allowlist throws ArgumentException before any request, so only one request is recorded.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.GetIndexAsync(PellaTiaMods.Essentials));
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetIndexAsync("sodium"));
        Assert.Single(handler.Requests);
    }
}
