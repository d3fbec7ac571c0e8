using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.Platform.Linux.Secrets;

/// <summary>
/// The fallback <see cref="ISecretVault"/>: a single file under the launcher's <c>secret/</c>
/// directory ("Secrets folder"), permissions <c>0700</c>/<c>0600</c>. Used when no system
/// keyring is available — e.g. a headless box without Secret Service. The caller decides
/// selection (the launcher prefers the keyring); this class does not probe for a keyring.
///
/// <para>The private lock serialises reads, writes and tidying work (temp sweep, side-file
/// pruning) within this process.</para>
/// </summary>
public sealed class FileSecretVault : ISecretVault
{
	/// <summary>
	/// Write sweeps only temps last modified longer ago than this, so a concurrent writer's temp
	/// that is still being filled is left alone.
	/// </summary>
	internal static readonly TimeSpan StaleTempAge = TimeSpan.FromMinutes(1);

	/// <summary>
	/// Upgrade-time side files are diagnostic and nothing reads them, but a long-lived install
	/// can accumulate them; each sweep (writes and next start) drops any older than this.
	/// </summary>
	internal static readonly TimeSpan SideFileRetention = TimeSpan.FromDays(30);

	/// <summary>
	/// Also the prefix for the temp and side-file names, and for the sweep and prune patterns.
	/// Renaming it orphans any existing files.
	/// </summary>
	public const string FileName = "tokens.json";
	internal const string CorruptMarker = ".corrupt-";
	internal const string PremigrateMarker = ".premigrate-";
	/// <summary>
	/// Quoted literals are stripped when the parse width is computed, so the stamp is always 19
	/// characters wide, e.g. 20240101T120000123Z. Changing the format changes which side files
	/// prune recognises.
	/// </summary>
	internal const string StampFormat = "yyyyMMdd'T'HHmmssfff'Z'";

	private readonly ILogger _log;
	private readonly TimeProvider _time;
	private readonly object _gate = new();

	public FileSecretVault(string secretsDir, ILogger? log = null, TimeProvider? time = null)
	{
		ArgumentException.ThrowIfNullOrEmpty(secretsDir);
		Directory = Path.GetFullPath(secretsDir);
		FilePath = Path.Combine(Directory, FileName);
		_log = log ?? NullLogger.Instance;
		_time = time ?? TimeProvider.System;
	}

	public SecretVaultKind Kind => SecretVaultKind.File;

	/// <summary>Directory holding the file (and, on Linux, the keyring cache) — the permission target.</summary>
	public string Directory { get; }

	/// <summary>Full path of the token file.</summary>
	public string FilePath { get; }

	public byte[]? Read()
	{
		lock (_gate)
		{
			byte[] bytes;
			try
			{
				bytes = File.ReadAllBytes(FilePath);
			}
			catch (FileNotFoundException)
			{
				return null;
			}
			catch (DirectoryNotFoundException)
			{
				return null; // secrets dir gone (uninstall/manual cleanup)
			}

			// Tighten on read too, so a file created externally or by an older build, or one whose
			// chmod failed earlier, converges to 0600 the next time it is touched.
			SecretFiles.EnsureDirectory(Directory);
			SecretFiles.TightenFile(FilePath);
			// An empty file counts as "no tokens", the same as a missing one.
			return bytes.Length == 0 ? null : bytes;
		}
	}

	public void Write(byte[] data)
	{
		ArgumentNullException.ThrowIfNull(data);
		lock (_gate)
		{
			SecretFiles.EnsureDirectory(Directory);
			// Sweeping runs before the new temp is created, so this call's own temp is never a
			// candidate.
			SweepStaleTemps();

			// Write a never-seen temp file fully (0600, fsync'd), then atomically rename: a crash
			// or kill mid-write leaves the previous tokens.json intact; rename(2) keeps the temp's
			// mode and inode, so the file is 0600 from birth and no window extends an old file's
			// broader mode. The GUID keeps even an unguarded concurrent Write of our own (last
			// rename wins) from clobbering half-written bytes.
			var tmp = Path.Combine(Directory, $"{FileName}.{Guid.NewGuid():N}.tmp");
			try
			{
				SecretFiles.WriteNewOwnerOnly(tmp, data);
				// The rename replaces the target in one step, so readers see either the old
				// document or the new one, never a mix.
				File.Move(tmp, FilePath, overwrite: true);
			}
			catch
			{
				// This runs only on failure. The temp may not exist yet if CreateNew threw, and
				// TryDelete tolerates that.
				TryDelete(tmp); // don't strand a half-written GUID temp
				throw;
			}
			// This fsync runs after the rename, so the new directory entry is what gets flushed.
			SyncDirectory(); // make the rename/unlink durable across a power loss
			PruneSideFiles(); // bounded growth even without any write error being observed
		}
	}

	public void Clear()
	{
		lock (_gate)
		{
			// A missing directory is fine (already cleared / never written)
			if (!System.IO.Directory.Exists(Directory)) return;
			// The directory check above matters because File.Delete throws
			// DirectoryNotFoundException when the directory itself is gone.
			File.Delete(FilePath); // idempotent: no-op when the token file is already gone
			SweepStaleTemps();
			// Intentional asymmetry: .corrupt/.premigrate side files are NOT deleted here; they
			// are bounded and aged out by PruneSideFiles instead.
		}
	}

	/// <summary>
	/// Keep a copy of an unreadable token document beside the store as an owner-only
	/// <c>tokens.json.corrupt-&lt;stamp&gt;</c> file and return its path.
	/// </summary>
	public string PreserveCorrupt(byte[] data, DateTimeOffset utcNow)
	{
		ArgumentNullException.ThrowIfNull(data);
		lock (_gate)
		{
			SecretFiles.EnsureDirectory(Directory);
			// A fresh stamped path plus CreateNew in WriteNewOwnerOnly means an existing side file
			// is never overwritten.
			var path = UniqueSidePath(CorruptMarker, utcNow);
			SecretFiles.WriteNewOwnerOnly(path, data);
			return path;
		}
	}

	/// <summary>
	/// Move the token file aside as <c>tokens.json.premigrate-&lt;stamp&gt;</c> (0600) and return
	/// its new path, or <see langword="null"/> when there is no token file.
	/// </summary>
	public string? SetAsidePremigrate(DateTimeOffset utcNow)
	{
		lock (_gate)
		{
			if (!File.Exists(FilePath)) return null;
			var path = UniqueSidePath(PremigrateMarker, utcNow);
			// overwrite: false is needed because UniqueSidePath only picks a name free at check
			// time, so a file appearing in between makes this throw instead of replacing it.
			File.Move(FilePath, path, overwrite: false);
			// The moved file keeps its old mode, so it is tightened afterwards.
			SecretFiles.TightenFile(path);
			SyncDirectory();
			return path;
		}
	}

	/// <summary>
	/// Directory-fsync hook, overridden by unit tests only — keeps the path that failed the
	/// rename-durability fsync (and makes it observable) without needing an EIO fault or
	/// running as root. <see langword="null"/> (production) → the real Linux directory sync;
	/// no-op on non-Linux hosts.
	/// </summary>
	internal Func<string, int>? DirectorySyncOverride { get; init; }

	/// <summary>
	/// fsync the parent directory so the rename/unlink metadata actually reaches the disk:
	/// atomic against *process* death, but without this a *power loss* after Write/Clear
	/// returned could roll it back and resurrect the old — possibly signed-in — state. A
	/// failure (EIO/EROFS/…) is logged as a warning rather than ignored.
	/// </summary>
	private void SyncDirectory()
	{
		// Production maps the result to an errno. A failure that reports errno 0 becomes -1 so it
		// still warns, and non-Linux hosts map to 0 (no warning).
		var errno = DirectorySyncOverride is { } hook
			? hook(Directory)
			: OperatingSystem.IsLinux()
				? SecretFiles.TryFsyncDirectory(Directory, out var e) ? 0 : e == 0 ? -1 : e
				: 0;
		if (errno != 0)
			_log.LogWarning("fsync of {Dir} failed (errno {Errno}); the rename may not survive a power loss",
				Directory, errno);
	}

	/// <summary>
	/// A side-file path that does not already exist: bare <c>stamp</c> on the first use in a
	/// given instant, <c>stamp-1</c>/<c>stamp-2</c>/… after, so two different payloads are
	/// never squashed into one file.
	/// </summary>
	private string UniqueSidePath(string marker, DateTimeOffset utcNow)
	{
		var stamp = utcNow.UtcDateTime.ToString(StampFormat, CultureInfo.InvariantCulture);
		var path = FilePath + marker + stamp;
		// Suffixes start at 1 and grow until a free name is found, e.g. stamp, then stamp-1, then
		// stamp-2.
		for (var n = 1; File.Exists(path); n++)
			path = $"{FilePath}{marker}{stamp}-{n}";
		return path;
	}

	/// <summary>
	/// Delete leftover <c>tokens.json.*.tmp</c> older than <see cref="StaleTempAge"/> — orphans
	/// from a process killed between writing and renaming. Only stale ones, so an in-flight
	/// concurrent write keeps its temp. Best-effort: a busy/locked file or one removed mid-sweep
	/// is skipped.
	/// </summary>
	private void SweepStaleTemps()
	{
		var cutoff = _time.GetUtcNow().UtcDateTime - StaleTempAge;
		// The pattern ends in "*tmp" without a dot, so any tokens.json.* name ending in tmp
		// matches, not only the GUID temps.
		foreach (var tmp in System.IO.Directory.EnumerateFiles(Directory, FileName + ".*tmp"))
		{
			try
			{
				// Age comes from mtime here, unlike side files. Temps are created by this class,
				// so their mtime is their write time.
				if (File.GetLastWriteTimeUtc(tmp) < cutoff)
					File.Delete(tmp);
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// Drop <c>.corrupt-*</c>/<c>.premigrate-*</c> side files older than
	/// <see cref="SideFileRetention"/> — same best-effort policy as the temp sweep. Age is the
	/// timestamp embedded in the name (never mtime: the side-file move may preserve it), so a
	/// non-conforming name — different stamp width, hand-made — is never touched. Wrapped
	/// top-to-bottom: retention is tidying that must never be able to fail a Write or an
	/// upgrade.
	/// </summary>
	internal void PruneSideFiles()
	{
		// The gate is re-entrant, so this is safe when called from inside Write's lock.
		lock (_gate)
		{
			try
			{
				if (System.IO.Directory.Exists(Directory)) PruneSideFilesCore();
			}
			catch (IOException)
			{ // best effort — e.g. the directory itself is held/locked mid-enumeration
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}

	private void PruneSideFilesCore()
	{
		var cutoff = _time.GetUtcNow().UtcDateTime - SideFileRetention;
		foreach (var marker in new[] { CorruptMarker, PremigrateMarker })
			foreach (var side in System.IO.Directory.EnumerateFiles(Directory, FileName + marker + "*"))
			{
				// Exactly ours: the stamp is always the clock's UTC instant in StampFormat
				// (optionally "-n"). Anything else sharing the prefix — a different-width stamp
				// from an older build, or a hand-made .corrupt-backup.json — is not ours to
				// delete: not ours to age out, and maybe the user's own file.
				var rest = Path.GetFileName(side)[(FileName.Length + marker.Length)..];
				// Quote characters are removed so the width matches the rendered stamp rather than
				// the format string.
				var stampWidth = StampFormat.Replace("'", "").Length;
				// Only the stamp prefix is parsed, so a "-n" suffix does not stop a name from
				// matching.
				if (rest.Length < stampWidth
					|| !DateTime.TryParseExact(rest[..stampWidth], StampFormat,
						CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
						out var created))
					continue;
				if (created < cutoff) TryDelete(side);
			}
	}

	private static void TryDelete(string path)
	{
		try
		{
			File.Delete(path);
		}
		catch (IOException) { } // in use / already gone — leftover, next sweep (or next start) retries
		catch (UnauthorizedAccessException) { }
	}
}
