using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace Launcher.Core.Authentication;

/// <summary>
/// Request record for email login verification.
/// </summary>
internal sealed record EmailLoginVerifyRequest(string Username, string Code);

/// <summary>
/// Request record for skin upload.
/// </summary>
internal sealed record SkinUploadRequest(string SkinData, string Variant, string Name);

/// <summary>
/// API response wrapper for skin upload.
/// </summary>
public sealed record PellaTiaSkinResponse(PellaTiaSkin Skin);

/// <summary>
/// Skin data returned after a successful upload.
/// </summary>
public sealed record PellaTiaSkin(string Url, string Variant);

/// <summary>
/// Mapping for user leveling profile data.
/// </summary>
public sealed record PellaTiaLevelingProfile(
    string Name,
    int Level,
    long Xp,
    long XpForLevel,
    long TotalXp,
    long PlaytimeSec,
    int Advancements);

/// <summary>
/// Mapping for user battle stats data.
/// </summary>
public sealed record PellaTiaPlayerStats(
    int Level,
    long Xp,
    long LevelXpProgress,
    long LevelXpRequired,
    string Tier,
    int BattleScore,
    int Matches,
    int Wins,
    int Kills,
    int Deaths,
    long DamageDealt);
