using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Launcher.Platform.Linux.Secrets;

/// <summary>
/// Picks the <see cref="ISecretVault"/> for this process: probe the system keyring off the
/// launch path, with a timeout. A keyring that works is used (and a leftover token file is
/// migrated into it); one that fails falls back to the owner-only file store; one that does
/// not answer in time keeps sign-in usable in memory for the session.
///
/// <para><b>The probe:</b> construct the keyring vault, verify that its storage persists,
/// then move the file store's tokens into it — written, read back and compared before the
/// file is removed. A keyring that throws anywhere on this path (no Secret Service, a locked
/// or declined collection, headless without a bus) selects the file store instead, and a
/// later start tries the keyring again.</para>
/// </summary>
public static class SecretVaultSelector
{
	public static async Task<ISecretVault> SelectAsync(
		string secretsDir,
		ILogger log,
		TimeSpan timeout,
		Func<ISecretVault>? keyringFactory = null,
		CancellationToken ct = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(secretsDir);
		ArgumentNullException.ThrowIfNull(log);
		// Prod default: the probed keyring against secretsDir. Tests inject a factory (a fake
		// ISecretVault) rather than standing up libsecret.
		keyringFactory ??= () => new KeyringSecretVault(secretsDir);

		var fileVault = new FileSecretVault(secretsDir, log);
		var probe = new ProbeState();

		// The probe is never cancelled: on a timeout it is abandoned and may still finish in
		// the background, but it no longer writes once it sees that.
		var probeTask = Task.Run(() => ProbeKeyring(keyringFactory, fileVault, log, probe), CancellationToken.None);

		using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// Only the delay is cancellable. Caller cancellation ends the wait early and then throws
		// below, rather than returning a vault.
		if (await Task.WhenAny(probeTask, Task.Delay(timeout, timeoutCts.Token)).ConfigureAwait(false) != probeTask)
		{
			// This flag is set before returning, so the probe's later Abandoned checks stop any
			// writes.
			probe.Abandoned = true; // the still-running probe must not create the real item afterwards
			ct.ThrowIfCancellationRequested(); // caller shutdown wins over the fallback
			// Observing the fault here keeps a late failure from becoming an unobserved task
			// exception, and it is logged.
			probeTask.ContinueWith(
				t => log.LogWarning(t.Exception?.GetBaseException(), "Keyring check finished with an error after the timeout"),
				CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
			log.LogError(
				"System keyring did not answer within {Timeout}; sign-in is kept in memory for"
				+ " this session only and the keyring is retried on the next start", timeout);
			// A process-lifetime in-memory vault, not the file store: the keyring may still
			// answer, so nothing of this session is persisted behind its back; the next start
			// probes the keyring again.
			return new MemorySecretVault();
		}
		// The timeout has lost the race, so the pending delay is stopped.
		timeoutCts.Cancel();
		try
		{
			return await probeTask.ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// Any probe failure, including a verify or migration mismatch, selects the file store,
			// which still holds its tokens.
			log.LogWarning("No usable system keyring ({Error}); sign-in is stored in a file only your user can read ({Path})",
				Describe(ex), fileVault.FilePath);
			return fileVault;
		}
	}

	/// <summary>Outer → base, joined; a wrapping layer's bare message would otherwise hide the real cause.</summary>
	internal static string Describe(Exception ex)
	{
		static string One(Exception e) => e.GetType().Name + ": " + e.Message.ReplaceLineEndings(" ");
		var innermost = ex.GetBaseException();
		// When there is no inner exception the message is printed once, not twice.
		return ReferenceEquals(innermost, ex) ? One(ex) : One(ex) + " ← " + One(innermost);
	}

	private static ISecretVault ProbeKeyring(Func<ISecretVault> keyringFactory, FileSecretVault fileVault, ILogger log, ProbeState state)
	{
		// Construction validates the libsecret/keyring configuration; a verifiable vault then
		// checks that its storage can actually be written and read back.
		var vault = keyringFactory();
		if (vault is IVerifiableSecretVault verifiable)
			verifiable.VerifyPersistence();
		// The abandonment checks are spread through the probe because each libsecret call can
		// block past the timeout.
		if (!state.Abandoned)
			UpgradeFromFile(vault, fileVault, log, state);
		return vault;
	}

	private static void UpgradeFromFile(ISecretVault keyring, FileSecretVault fileVault, ILogger log, ProbeState state)
	{
		var fileBytes = fileVault.Read();
		if (fileBytes is null)
		{
			// A migration that failed last start leaves its tokens beside the (unchanged)
			// store; prune drops what retention has aged out on every start, left or not.
			if (!state.Abandoned)
				fileVault.PruneSideFiles();
			return;
		}
		var fileStatus = VaultTokenStore.Classify(fileBytes).Status;

		var keyringBytes = keyring.Read();
		byte[]? final;
		var hadUnreadableKeyring = false;
		if (keyringBytes is null)
			final = fileStatus <= VaultTokenStore.DocStatus.Legacy ? fileBytes : null; // keyring empty / absent
		else if (fileStatus == VaultTokenStore.DocStatus.Corrupt
				 && VaultTokenStore.Classify(keyringBytes).Status == VaultTokenStore.DocStatus.Corrupt)
		{
			// A corrupt file AND a corrupt keyring is "fresh start today" either way; the
			// file wins so its preservation branch below keeps the readable copy next to
			// the replacement instead of deleting it with the tokens.
			final = fileBytes;
			hadUnreadableKeyring = true;
		}
		else
			final = VaultTokenStore.MergeForUpgrade(keyringBytes, fileBytes);
		if (state.Abandoned)
			return; // timed out during the blocking calls above — the session no longer uses this keyring

		if (final is null)
		{
			// The file is moved, not deleted, so tokens that could not be merged survive. The
			// keyring is not written.
			var aside = fileVault.SetAsidePremigrate(DateTimeOffset.UtcNow);
			log.LogWarning(
				"Stored sign-in file could not be merged into the system keyring (unreadable or"
				+ " different schema); keyring left untouched, file kept at {Path}", aside);
			fileVault.PruneSideFiles(); // a prior failed start's copy may have aged out since
			return;
		}
		keyring.Write(final);
		var verified = keyring.Read();
		// The file is only removed after a byte-for-byte read-back match. A mismatch throws, and
		// the file store is selected.
		if (verified is null || !verified.AsSpan().SequenceEqual(final))
			throw new InvalidOperationException("Keyring did not return the data copied from the file vault; keeping the file.");
		// If abandoned here, the keyring was written but the file is kept, so the next start
		// re-merges.
		if (state.Abandoned)
			return; // committed without its data being needed (file kept untouched)

		if (hadUnreadableKeyring)
		{
			// The file is kept as a side copy rather than deleted, because the keyring's previous
			// contents were unreadable.
			var preserved = fileVault.SetAsidePremigrate(DateTimeOffset.UtcNow);
			log.LogWarning(
				"System keyring held an unreadable sign-in document; replaced it with the stored"
				+ " sign-in file, which is also kept at {Path}", preserved);
		}
		else
		{
			fileVault.Clear(); // idempotent
			log.LogInformation("Moved stored sign-in from {Path} into the system keyring", fileVault.FilePath);
		}
		fileVault.PruneSideFiles();
	}

	// Abandoned is written on the start path and read on the probe thread, which can outlive
	// the timeout by its full duration — volatile makes the write visible there.
	private sealed class ProbeState
	{
		/// <summary>
		/// Only one writer exists and it only ever sets true, so a plain volatile flag is enough
		/// without a lock.
		/// </summary>
		private volatile bool _abandoned;

		public bool Abandoned
		{
			get => _abandoned;
			set => _abandoned = value;
		}
	}
}
