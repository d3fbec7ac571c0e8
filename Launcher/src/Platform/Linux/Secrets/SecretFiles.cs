using System.Runtime.InteropServices;

namespace Launcher.Platform.Linux.Secrets;

/// <summary>
/// Permission + durability helpers shared by the <see cref="ISecretVault"/> implementations —
/// directories 0700, files 0600 — so scattered <c>File.SetUnixFileMode</c> calls can't skip an
/// invariant. Unix mode bits are Linux-specific; on other hosts the file APIs still run, just
/// without POSIX modes.
/// </summary>
internal static class SecretFiles
{
	/// <summary>Directories: owner rwx only.</summary>
	public const UnixFileMode DirectoryMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

	/// <summary>Files: owner rw, no execute.</summary>
	public const UnixFileMode FileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

	/// <summary>
	/// Create <paramref name="dir"/> (and any missing ancestors) and enforce mode 0700 on
	/// <paramref name="dir"/> itself.
	/// </summary>
	public static void EnsureDirectory(string dir)
	{
		var full = Path.GetFullPath(dir);
		var parent = Path.GetDirectoryName(full);
		// A root path has no parent, so only our own directory is created in that case.
		if (!string.IsNullOrEmpty(parent))
			Directory.CreateDirectory(parent); // ancestors first, then ours with its own mode
		if (OperatingSystem.IsWindows())
		{
			Directory.CreateDirectory(full); // NTFS ACL inheritance is the isolation there
			return;
		}
		// The create mode only applies to a newly made directory, which is why the check below
		// also handles an existing one.
		Directory.CreateDirectory(full, DirectoryMode);
		// Also correct an existing directory whose mode drifted (e.g. left 0755), not just the
		// missing case — our directory must be owner-only regardless of how it got created.
		if (File.GetUnixFileMode(full) != DirectoryMode)
			File.SetUnixFileMode(full, DirectoryMode);
	}

	/// <summary>
	/// Create a file that did not exist before at mode 0600 with a single direct write + fsync.
	/// <see cref="FileShare.None"/>: a stray opener is locked out, and on Windows — where the
	/// unix create-mode is inert and only the inherited NTFS ACL isolates — the half-written
	/// bytes are never observable; locked the caller sees <see cref="IOException"/> and
	/// surfaces the failure like any other read/write fault. The mode is checked again after
	/// the close and corrected if it differs.
	/// </summary>
	public static void WriteNewOwnerOnly(string path, byte[] data)
	{
		var options = new FileStreamOptions
		{
			Mode = System.IO.FileMode.CreateNew,
			Access = FileAccess.Write,
			Share = FileShare.None, // window for a partially written file stays closed
		};
		if (!OperatingSystem.IsWindows())
			options.UnixCreateMode = FileMode;

		using (var fs = new FileStream(path, options))
		{
			fs.Write(data);
			// The flush must happen before the stream is disposed and before any rename that
			// depends on it.
			fs.Flush(flushToDisk: true); // durable before any rename over the old file
		}

		if (!OperatingSystem.IsWindows() && File.GetUnixFileMode(path) != FileMode)
			File.SetUnixFileMode(path, FileMode);
	}

	/// <summary>Correct <paramref name="path"/>'s mode if it drifted from 0600 (no-op if already correct, or on Windows).</summary>
	public static void TightenFile(string path)
	{
		if (OperatingSystem.IsWindows())
			return;
		if (File.GetUnixFileMode(path) != FileMode)
			File.SetUnixFileMode(path, FileMode);
	}

	/// <summary>
	/// fsync <paramref name="dir"/> so a rename/unlink performed inside it survives a power
	/// loss — without this the atomic rename is only atomic against process death: after an
	/// unclean shutdown the directory entry could still point at the old (possibly
	/// signed-in) file. Linux-only; on other OSes this is a no-op returning
	/// <see langword="false"/> with errno <c>0</c>. Failures (EIO/EROFS/…) return
	/// <see langword="false"/> with the POSIX errno — callers must be able to tell a lost
	/// durability guarantee from success.
	/// </summary>
	public static bool TryFsyncDirectory(string dir, out int errno)
	{
		errno = 0;
		if (!OperatingSystem.IsLinux())
			return false; // nothing faulted — the host simply has no such fsync path
		// O_DIRECTORY is 0x4000 on arm, arm64 and ppc64le and 0x10000 on the other
		// architectures; O_CLOEXEC is 0x80000 on all of them.
		var arch = RuntimeInformation.ProcessArchitecture;
		// Applying the wrong O_DIRECTORY bit for the architecture would change open's meaning, so
		// the value is chosen per architecture.
		var dirBit = arch is Architecture.Arm or Architecture.Arm64 or Architecture.Ppc64le ? 0x4000 : 0x10000;
		var fd = Native.open(dir, dirBit | 0x80000);
		if (fd < 0)
		{
			// The errno is read right after the failing call, before any other P/Invoke can
			// overwrite it.
			errno = Marshal.GetLastPInvokeError();
			return false;
		}
		try
		{
			if (Native.fsync(fd) != 0)
			{
				errno = Marshal.GetLastPInvokeError();
				return false;
			}
			return true;
		}
		finally { Native.close(fd); }
	}

	private static class Native
	{
		[DllImport("libc", SetLastError = true)]
		public static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

		[DllImport("libc", SetLastError = true)]
		public static extern int fsync(int fd);

		[DllImport("libc", SetLastError = true)]
		public static extern int close(int fd);
	}
}
