/*
 * Record types give the JSON shape of a mod index: an envelope with schema, project, mod id and a
 * list of version entries. Each entry describes one downloadable jar: its Minecraft versions,
 * loader, file name, download URL, size, hashes, optional dependencies and release time. The
 * JsonPropertyName attributes fix the camelCase key names.
 */
using System.Text.Json.Serialization;

namespace Launcher.Core.Mods;

public sealed record PellaTiaModIndex(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("project")] string Project,
    [property: JsonPropertyName("modId")] string ModId,
    [property: JsonPropertyName("versions")] List<PellaTiaModIndexEntry> Versions);

/// <summary>
/// Only Sha512, Depends and ReleasedAt are declared nullable.
/// </summary>
public sealed record PellaTiaModIndexEntry(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("minecraft")] List<string> Minecraft,
    [property: JsonPropertyName("loader")] string Loader,
    [property: JsonPropertyName("loaderMin")] string LoaderMin,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha1")] string Sha1,
    [property: JsonPropertyName("sha512")] string? Sha512,
    [property: JsonPropertyName("depends")] List<PellaTiaModDependency>? Depends,
    [property: JsonPropertyName("releasedAt")] DateTimeOffset? ReleasedAt);

/// <summary>
/// Both dependency fields are declared nullable.
/// </summary>
public sealed record PellaTiaModDependency(
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("project")] string? Project);
