/*
 * Stores each instance as a JSON file in its own folder under one root. Listing scans the tree for
 * instance.json files. Creating first lists them, so the new instance's colour follows their
 * count, then makes the game folder and writes the file.
 */
using System.Text.Json;

namespace Launcher.Core.Instances;

/// <summary>
/// Keeps each instance as <c>&lt;root&gt;/&lt;id&gt;/instance.json</c>, beside its own game
/// folder <c>&lt;root&gt;/&lt;id&gt;/minecraft</c>.
/// </summary>
public sealed class JsonInstanceStore : IInstanceStore
{
    private const string FileName = "instance.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _root;

    /// <summary>
    /// The root is made absolute once, so every GameDir that CreateAsync writes is an absolute
    /// path.
    /// </summary>
    public JsonInstanceStore(string root) => _root = Path.GetFullPath(root);

    public async Task<IReadOnlyList<Instance>> ListAsync(CancellationToken ct = default)
    {
        var instances = new List<Instance>();
        if (!Directory.Exists(_root)) return instances;
        // Sorting full paths ordinally orders instances by their id folder, the same under every
        // culture.
        foreach (var file in Directory.EnumerateFiles(_root, FileName, SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            await using var stream = File.OpenRead(file);
            // A file holding JSON null is skipped; malformed JSON throws out of the whole listing.
            if (await JsonSerializer.DeserializeAsync<Instance>(stream, Json, ct) is { } instance)
                instances.Add(instance);
        }
        return instances;
    }

    public async Task<Instance> CreateAsync(CreateInstanceRequest request, CancellationToken ct = default)
    {
        // With three existing instances, the new one gets InstanceColors.ForIndex(3).
        var count = (await ListAsync(ct)).Count;
        var id = Guid.NewGuid().ToString("N");
        // A default Instance supplies the memory and icon values that the request leaves null.
        var defaults = new Instance();
        var instance = new Instance
        {
            Id = id,
            Name = request.Name,
            Version = request.Version,
            Loader = request.Loader,
            LoaderVersion = request.LoaderVersion,
            MemoryMin = request.MemoryMin ?? defaults.MemoryMin,
            MemoryMax = request.MemoryMax ?? defaults.MemoryMax,
            Icon = request.Icon ?? defaults.Icon,
            Color = InstanceColors.ForIndex(count),
            GameDir = Path.Combine(_root, id, "minecraft"),
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            PendingInstall = request.PendingInstall,
            JoinServer = request.JoinServer,
        };
        // Creating the game folder also creates <root>/<id>, which the file write below needs.
        Directory.CreateDirectory(instance.GameDir);
        await File.WriteAllTextAsync(Path.Combine(_root, id, FileName), JsonSerializer.Serialize(instance, Json), ct);
        return instance;
    }
}
