using Belvirel.Data;
using Microsoft.Data.Sqlite;

namespace Belvirel.Security;

/// <summary>
/// Built-in at-rest encryption: the state machine, and the on-disk safety under every transition.
///
/// Every method here leaves the data folder in a complete, recoverable state. Encryption, key changes, backup and restore all go through the same encrypt-a-verified-copy-then-swap path.
/// </summary>
internal sealed class DataProtection
{
    /// <summary>
    /// Its presence means a swap may have stopped midway; it holds the file name of the kept
    /// original so a later start can put it back.
    /// </summary>
    private const string PendingEncryptionMarker = "encrypting.pending";

    private readonly KeyVault _vault;
    private readonly KdfCost _cost;
    /// <summary>
    /// Non-null only while State is Ready; every path that sets Ready sets it, and Inspect clears
    /// it first.
    /// </summary>
    private DataKey? _key;

    public DataProtection(string dataDirectory, KdfCost? cost = null)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        _cost = cost ?? KdfCost.Standard;
        _vault = new KeyVault(Path.Combine(DataDirectory, "keys"));
        Directory.CreateDirectory(DataDirectory);
        // State is read from disk during construction, so constructing may also finish an
        // interrupted rekey or encryption.
        Inspect();
    }

    public string DataDirectory { get; }

    public string DatabasePath => Path.Combine(DataDirectory, "belvirel.db");

    public string KeysDirectory => _vault.Directory;

    /// <summary>Read on every run directly from the database file and the stored keys.</summary>
    public ProtectionState State { get; private set; }

    /// <summary>
    /// Empty string whenever no key is in use.
    /// </summary>
    public string KeyId => _key?.Id ?? "";

    /// <summary>Whether a recovery record exists that a Recovery Key could unlock.</summary>
    public bool CanUnlock => _vault.LoadRecovery("recovery.json") != null
                          || _vault.LoadRecovery("recovery.new") != null;

    /// <summary>True when the stored recovery record belongs to the key currently in use.</summary>
    public bool RecoveryKeyIsCurrent => _key != null && _vault.LoadRecovery("recovery.json")?.KeyId == _key.Id;

    /// <summary>
    /// False after a new Recovery Key has been saved, until <see cref="ConfirmRecoveryKey"/> is called.
    /// </summary>
    public bool RecoveryKeyConfirmed => !File.Exists(UnconfirmedMarker);

    public void ConfirmRecoveryKey() => File.Delete(UnconfirmedMarker);

    internal DataKey? Key => _key;

    /// <summary>Called between steps of the rare operations, so tests can interrupt them at exact points. Real users never set this.</summary>
    internal Action<string>? Checkpoint { get; set; }

    /// <summary>
    /// Every unencrypted copy of the database still on disk: originals kept by an encryption run, and plaintext restore copies left in the data folder, sorted by path.
    /// </summary>
    public IReadOnlyList<string> PlaintextCopies()
    {
        List<string> copies = [];
        if (Directory.Exists(OriginalsDirectory)) copies.AddRange(Directory.GetFiles(OriginalsDirectory));
        // Only files that still read as plaintext count; encrypted files matching the same name
        // pattern are left out.
        copies.AddRange(Directory.GetFiles(DataDirectory, "before-restore-*.db").Where(Db.IsPlaintext));
        copies.Sort(StringComparer.OrdinalIgnoreCase);
        return copies;
    }

    public int DeletePlaintextCopies()
    {
        // Taken as an array first, so the count returned is what was listed before wiping began.
        string[] remaining = PlaintextCopies().ToArray();
        foreach (string copy in remaining) WipeAndDelete(copy);
        // The originals folder is removed only once empty; anything else in it keeps it.
        if (Directory.Exists(OriginalsDirectory) && !Directory.EnumerateFileSystemEntries(OriginalsDirectory).Any())
            Directory.Delete(OriginalsDirectory);
        return remaining.Length;
    }

    /// <summary>Staging files for the operations below; swept on every start.</summary>
    private string TempDirectory => Path.Combine(DataDirectory, "tmp");

    private string OriginalsDirectory => Path.Combine(DataDirectory, "pre-encryption");

    private string SafetyDirectory => Path.Combine(DataDirectory, "safety");

    private string UnreadableDirectory => Path.Combine(DataDirectory, "unreadable");

    private string UnconfirmedMarker => Path.Combine(KeysDirectory, "recovery.unconfirmed");

    /// Reads the database and the vault, and recovers from an interrupted rekey or encryption. It never makes a new key; its only writes are those recoveries and sweeping the temporary folder.
    public void Inspect()
    {
        _key = null;
        // Temp is swept and an interrupted encryption recovered before the database is looked at,
        // since recovery may move the original back into place.
        ClearTemp();
        RecoverInterruptedEncryption();

        string path = DatabasePath;
        // A missing or zero-length file counts as Fresh.
        if (!File.Exists(path) || new FileInfo(path).Length == 0) { State = ProtectionState.Fresh; return; }
        if (Db.IsPlaintext(path)) { State = ProtectionState.PlainDatabase; return; }

        DataKey? live = _vault.LoadKey("vault.bin");
        // The live key still opens the database, so any vault.new is from a rekey that stopped
        // before the switch and is dropped.
        if (live != null && Db.Opens(path, live.Bytes)) { _vault.DiscardPending(); _key = live; State = ProtectionState.Ready; return; }

        // The database switches before the keys do (Promote, below), so a rekey that stopped exactly there leaves the new key on disk and the database already on it.
        DataKey? pending = _vault.LoadKey("vault.new");
        if (pending != null && Db.Opens(path, pending.Bytes)) { _vault.Promote(); _key = pending; State = ProtectionState.Ready; return; }

        // Reached when no stored key opens the database, including when there are no keys at all.
        State = ProtectionState.Locked;
    }

    public Db OpenDatabase()
    {
        Require(ProtectionState.Ready);
        return new Db(DatabasePath, _key!.Bytes);
    }

    /// <summary>
    /// Copies the data aside, sealed with its own recovery information, when this version is about to upgrade it - so a bad migration is undone with <see cref="Restore"/>. Returns the backup's path, or null when no upgrade is pending.
    /// </summary>
    public string? BackupIfSchemaUpgradePending()
    {
        Require(ProtectionState.Ready);

        long version;
        try { version = Db.ReadUserVersion(DatabasePath, _key!.Bytes); }
        catch (Exception ex) when (ex is SqliteException or IOException) { return null; }

        // Only versions 1 to 16 get a backup; for example version 12 gives a file starting
        // before-migrate-v12-to-v17-.
        if (version >= Schema.Version || version == 0) return null;

        string file = Path.Combine(SafetyDirectory, $"before-migrate-v{version}-to-v{Schema.Version}-{DateTime.Now:yyyyMMdd-HHmmss}.apmdxbak");
        Directory.CreateDirectory(SafetyDirectory);
        // BackupTo throws when the recovery record is missing or belongs to another key, so this
        // can throw too.
        BackupTo(file);
        return file;
    }

    /// <summary>Nothing here yet: makes a key, a Recovery Key and an empty encrypted database. Returns the Recovery Key.</summary>
    public string CreateNew()
    {
        Require(ProtectionState.Fresh);
        DataKey key = DataKey.Generate();
        string recoveryKey = RecoveryKey.Generate();
        // Keys are stored and read back before the database file exists, so no encrypted file
        // exists without its key.
        SaveKeys(key, recoveryKey, pending: false);
        // Fresh also covers a zero-length file, which is removed before the new database is
        // created.
        File.Delete(DatabasePath);
        new Db(DatabasePath, key.Bytes);
        Db.ReleaseFiles();
        _key = key;
        State = ProtectionState.Ready;
        return recoveryKey;
    }

    /// <summary>The database already exists, unencrypted. Encrypts it without losing a row, and returns the Recovery Key together with the unencrypted copy it was made from.</summary>
    public EncryptionReport EncryptExisting()
    {
        Require(ProtectionState.PlainDatabase);
        string path = DatabasePath;
        RecoverInterruptedEncryption();
        // A leftover journal is dealt with before the snapshot and hash, so both describe the
        // rolled-back data.
        RollBackUnfinishedWrite(path);

        if (!Db.IsUsable(path, null)) throw new LabException("The existing database cannot be opened by this version of CyneDex, so it has been left exactly as it is.");
        // Room for the encrypted copy plus the kept original: a 500 MB database needs 1000 MB plus
        // the 16 MB margin.
        RequireFreeSpace(new FileInfo(path).Length * 2);
        DbSnapshot expected = DbSnapshot.Take(path, null);
        // Compared twice below: after copying, to catch writes made meanwhile, and after the swap,
        // to check the kept original.
        string before = Crypto.Sha256File(path);

        DataKey key = DataKey.Generate();
        string recoveryKey = RecoveryKey.Generate();

        string staged = Stage("encrypting");
        try
        {
            // The original is not replaced before the encrypted copy has been verified.
            Db.CopyEncrypted(path, null, staged, key.Bytes);
            VerifyCopy(expected, staged, key, null);
            if (Crypto.Sha256File(path) != before) throw new LabException("The database changed while it was being encrypted. Nothing has been replaced; please try again.");
            Checkpoint?.Invoke("encrypted-copy-verified");

            // Keys are saved before the swap; if it stops here the database is still plain and a
            // later run makes new keys.
            SaveKeys(key, recoveryKey, pending: false);
            Checkpoint?.Invoke("keys-saved");

            string kept = Unused(OriginalsDirectory, "belvirel-unencrypted", ".db");
            // Written before the swap so an interruption during it can be undone on the next
            // start.
            File.WriteAllText(Path.Combine(DataDirectory, PendingEncryptionMarker), Path.GetFileName(kept));
            Db.ReleaseFiles();
            // File.Replace moves the original to the kept path as it installs the encrypted copy.
            Swap(staged, path, kept);
            // Removed only after the swap returned; until then a restart restores the original if
            // the database is gone.
            File.Delete(Path.Combine(DataDirectory, PendingEncryptionMarker));

            if (Crypto.Sha256File(kept) != before) throw new LabException("The kept copy of the original database does not match the original. Please contact support before deleting anything.");

            _key = key;
            State = ProtectionState.Ready;
            return new EncryptionReport(recoveryKey, kept, expected);
        }
        finally { TryDelete(staged); }
    }

    /// <summary>Unlocks with a Recovery Key, tried against the current and the pending recovery record, and stores the key it opens.</summary>
    public void Unlock(string? recoveryKey)
    {
        Require(ProtectionState.Locked);
        if (!RecoveryKey.TryNormalize(recoveryKey, out string? normalised))
            throw new LabException("That is not a complete Recovery Key. Please check it against your printed copy; it has 9 groups of 4 characters.");

        // The current record is tried before the pending one.
        foreach (string file in new[] { "recovery.json", "recovery.new" })
        {
            RecoveryRecord? record = _vault.LoadRecovery(file);
            DataKey? key = record?.TryUnwrap(normalised!);
            // A record that unwraps but does not open this database is skipped, so a stale record
            // is never accepted.
            if (key == null || !Db.Opens(DatabasePath, key.Bytes)) continue;

            _vault.SaveKey(key, "vault.bin");
            // When the pending record worked, it becomes the current one.
            if (file == "recovery.new") _vault.SaveRecovery(record!, "recovery.json");
            _vault.DiscardPending();
            _key = key;
            State = ProtectionState.Ready;
            return;
        }

        // Different wording depending on whether any recovery record exists at all.
        throw new LabException(CanUnlock ? "That Recovery Key does not open the data on this computer." : "The recovery information for this data is missing from this computer. Restore from a backup instead.");
    }

    /// <summary>Checks a Recovery Key without changing anything - run before a switch is made, when the data is already open and a wrong confirmation must not be taken for a working one.</summary>
    public bool VerifyRecoveryKey(string? recoveryKey)
    {
        if (!RecoveryKey.TryNormalize(recoveryKey, out string? normalised)) return false;
        // Only one record is tried: recovery.new is used only when recovery.json is missing.
        RecoveryRecord? record = _vault.LoadRecovery("recovery.json") ?? _vault.LoadRecovery("recovery.new");
        if (record == null) return false;
        DataKey? key = record.TryUnwrap(normalised!);
        if (key == null) return false;
        // With data open, the keys are compared instead of opening the file again.
        if (_key != null) return key.Matches(_key);
        return Db.Opens(DatabasePath, key.Bytes);
    }

    /// <summary>Replaces the recovery record for the current key with one for a new Recovery Key, and returns that key.</summary>
    public string NewRecoveryKey()
    {
        Require(ProtectionState.Ready);
        string recoveryKey = RecoveryKey.Generate();
        // The key itself is unchanged; only the record is rewritten, and the Recovery Key becomes
        // unconfirmed again.
        SaveKeys(_key!, recoveryKey, pending: false, vault: false);
        return recoveryKey;
    }

    /// Re-encrypts the data with a fresh key and a fresh Recovery Key, and returns the new Recovery Key.
    public string ChangeEncryptionKey()
    {
        Require(ProtectionState.Ready);
        string live = DatabasePath;
        DataKey oldKey = _key!;
        // Room for the re-encrypted copy alongside the live file, plus the 16 MB margin.
        RequireFreeSpace(new FileInfo(live).Length * 2);

        DataKey newKey = DataKey.Generate();
        string recoveryKey = RecoveryKey.Generate();
        string staged = Stage("rekey");
        try
        {
            // Handles are released before the snapshot and copy read the live file.
            Db.ReleaseFiles();
            DbSnapshot expected = DbSnapshot.Take(live, oldKey.Bytes);
            Db.CopyEncrypted(live, oldKey.Bytes, staged, newKey.Bytes);
            // The copy must not open with the old key, proving it was really re-encrypted.
            VerifyCopy(expected, staged, newKey, oldKey.Bytes);

            // Saved as pending: until the switch vault.bin still holds the old key, so a restart
            // opens with it and drops the new one; after the switch Inspect finds vault.new opens
            // and promotes it.
            SaveKeys(newKey, recoveryKey, pending: true);
            Checkpoint?.Invoke("new-keys-pending");

            Db.ReleaseFiles();
            // No backup path is given, so the old-key file is not kept.
            Swap(staged, live, null);
            Checkpoint?.Invoke("database-switched");

            // The keys switch only after the database has, matching the order Inspect recovers
            // from.
            _vault.Promote();
            _key = newKey;
            return recoveryKey;
        }
        finally { TryDelete(staged); }
    }

    /// Writes a verified, encrypted backup together with the current recovery record, so a restore never needs this computer's keys.
    public void BackupTo(string destination)
    {
        Require(ProtectionState.Ready);
        DataKey key = _key!;

        // A backup carries the current recovery record; without one that matches the key it could not be restored elsewhere.
        RecoveryRecord? current = _vault.LoadRecovery("recovery.json");
        if (current == null || current.KeyId != key.Id)
            throw new LabException("This computer has no up-to-date recovery information, so a backup made now could not be restored on another computer.\n\nCreate a new Recovery Key first (Settings > Security), then back up again.");

        string staged = Stage("backup");
        try
        {
            Db.CopyEncrypted(DatabasePath, key.Bytes, staged, key.Bytes);
            // Taken after the copy, so a write in between makes the verify fail instead of
            // producing a silently different backup.
            DbSnapshot expected = DbSnapshot.Take(DatabasePath, key.Bytes);
            VerifyCopy(expected, staged, key, null);
            BackupFile.Write(destination, staged, key, current, expected.UserVersion);
        }
        finally { TryDelete(staged); }
    }

    /// Replaces the live data with a backup. When data is already open, a backup of it is first written to the safety folder. <paramref name="recoveryKey"/> is needed when the backup was sealed with a key other than the current one.
    public RestoreReport Restore(string source, string? recoveryKey = null)
    {
        // Allowed from Fresh, Locked and Ready.
        if (State == ProtectionState.PlainDatabase)
            throw new LabException("Encrypt the existing data first; a backup can be restored afterwards.");

        BackupKind kind = BackupFile.Detect(source);
        if (kind == BackupKind.Unknown) throw new LabException("That file is not a CyneDex backup this version can open.");

        string staged = Stage("restore");
        string? generatedRecoveryKey = null;
        try
        {
            DataKey key;
            RecoveryRecord? carriedRecord = null;

            if (kind == BackupKind.LegacyPlain)
            {
                if (!Db.IsUsable(source, null)) throw new LabException("That file is not a CyneDex backup this version can open.");
                key = _key ?? DataKey.Generate(); // may keep the current one
                DbSnapshot expected = DbSnapshot.Take(source, null);
                Db.CopyEncrypted(source, null, staged, key.Bytes);
                VerifyCopy(expected, staged, key, null);
                // A new Recovery Key is made only when no key is in use; with data open the
                // existing record stays.
                if (State != ProtectionState.Ready) generatedRecoveryKey = RecoveryKey.Generate();
            }
            else
            {
                (BackupManifest manifest, RecoveryRecord record) = BackupFile.Read(source);
                BackupFile.ExtractDatabase(source, manifest, staged);

                DataKey stagedKey;
                // The current key is tried first, so backups made with it need no Recovery Key.
                if (_key != null && Db.Opens(staged, _key.Bytes)) stagedKey = _key;
                else if (recoveryKey == null) throw new RecoveryKeyRequiredException(false);
                else
                {
                    DataKey? backupKey = record.TryUnwrap(recoveryKey);
                    if (backupKey == null || !Db.Opens(staged, backupKey.Bytes)) throw new RecoveryKeyRequiredException(true);
                    stagedKey = backupKey;
                }

                // The manifest is checked only once a key opens the copy, since its MAC is
                // computed with that key under the manifest's KeyId.
                if (!Crypto.SameText(manifest.Mac, manifest.ComputeMac(new DataKey(manifest.KeyId, stagedKey.Bytes))))
                    throw new LabException("That backup's description has been altered, so it cannot be trusted and was not restored.");
                if (!Db.IsUsable(staged, stagedKey.Bytes)) throw new LabException("That backup was made by a newer version of CyneDex and cannot be restored by this version.");
                DbSnapshot expected = DbSnapshot.Take(staged, stagedKey.Bytes);

                // No key in use: the backup's key and record are adopted. Same key: used as is.
                // Otherwise the copy is re-encrypted to the current key so the vault need not
                // change.
                if (_key == null) { key = stagedKey; carriedRecord = record; }
                else if (ReferenceEquals(stagedKey, _key)) key = _key;
                else
                {
                    key = _key;
                    string rekeyed = Stage("restore-rekey");
                    try
                    {
                        Db.CopyEncrypted(staged, stagedKey.Bytes, rekeyed, key.Bytes);
                        // The re-encrypted copy must no longer open with the backup's key.
                        VerifyCopy(expected, rekeyed, key, stagedKey.Bytes);
                        // After this move the TryDelete in finally finds nothing to delete.
                        File.Move(rekeyed, staged, overwrite: true);
                    }
                    finally { TryDelete(rekeyed); }
                }
            }

            Checkpoint?.Invoke("restore-verified");

            string? safetyCopy = null;
            if (State == ProtectionState.Ready)
            {
                safetyCopy = Unused(SafetyDirectory, "before-restore", ".apmdxbak");
                // Written before the swap so the data being replaced can itself be restored; this
                // throws when no current recovery record exists.
                BackupTo(safetyCopy);
                Db.ReleaseFiles();
                Swap(staged, DatabasePath, null);
            }
            else
            {
                // Fresh or Locked: the unreadable database is moved out of the way before any key
                // is stored.
                SetAsideUnreadableDatabase();
                if (carriedRecord != null)
                {
                    // A record is only accepted once the key can actually be read back - leaving a mismatched pair behind would strand the data.
                    _vault.SaveKey(key, "vault.bin");
                    if (_vault.LoadKey("vault.bin")?.Matches(key) != true) throw new LabException("The encryption key could not be stored safely on this computer, so the backup was not restored.");
                    // The record is saved only after the key has been read back intact.
                    _vault.SaveRecovery(carriedRecord, "recovery.json");
                    _vault.DiscardPending();
                }
                else SaveKeys(key, generatedRecoveryKey!, pending: false);

                File.Move(staged, DatabasePath, overwrite: true);
                _key = key;
                State = ProtectionState.Ready;
            }

            // safetyCopy is null when nothing was open; generatedRecoveryKey is null unless a new
            // key was made.
            return new RestoreReport(safetyCopy, generatedRecoveryKey);
        }
        finally { TryDelete(staged); }
    }

    private void Require(ProtectionState state)
    {
        if (State != state) throw new InvalidOperationException($"This needs the data folder to be {state}, but it is {State}.");
    }

    /// Stores the key and its recovery record, and reads both back before anything relies on them. <paramref name="vault"/> is false when the key is already in the vault.
    private void SaveKeys(DataKey key, string recoveryKey, bool pending, bool vault = true)
    {
        // Pending saves use the .new files so the current pair stays untouched.
        string keyFile = pending ? "vault.new" : "vault.bin";
        string recordFile = pending ? "recovery.new" : "recovery.json";

        Directory.CreateDirectory(KeysDirectory);

        // Cleared by ConfirmRecoveryKey.
        File.WriteAllText(UnconfirmedMarker, "");

        if (vault)
        {
            _vault.SaveKey(key, keyFile);

            if (_vault.LoadKey(keyFile)?.Matches(key) != true) throw new LabException("The encryption key could not be stored safely on this computer, so nothing has been changed.");
        }

        _vault.SaveRecovery(RecoveryRecord.Wrap(key, recoveryKey, _cost), recordFile);

        // The record must also give the key back with the Recovery Key it was wrapped under.
        RecoveryRecord? check = _vault.LoadRecovery(recordFile);
        if (check?.TryUnwrap(recoveryKey)?.Matches(key) != true)
            throw new LabException("The recovery information could not be stored safely on this computer, so nothing has been changed.");
    }

    /// Refuses to proceed unless <paramref name="copy"/> is encrypted, openable with <paramref name="key"/>, and holds the same data as <paramref name="expected"/>. Checked before anything is replaced, so a failure always leaves the data exactly as it was.
    private static void VerifyCopy(DbSnapshot expected, string copy, DataKey key, byte[]? mustNotOpenWith)
    {
        // Rejected whether the file looks plaintext or merely opens without a key.
        if (Db.IsPlaintext(copy) || Db.Opens(copy, null))
            throw new LabException("The new database file was not encrypted. Nothing has been replaced.");
        if (mustNotOpenWith != null && Db.Opens(copy, mustNotOpenWith))
            throw new LabException("The new database file still opens with the old key. Nothing has been replaced.");

        // DifferenceFrom returns null when the copy holds the same data.
        string? mismatch = expected.DifferenceFrom(DbSnapshot.Take(copy, key.Bytes));
        if (mismatch != null) throw new LabException("The new database file does not match the original (" + mismatch + "). Nothing has been replaced.");
    }

    /// File.Replace over an existing database, Move otherwise. Retried shortly: indexing or anti-virus can keep the target open for a moment even after Db.ReleaseFiles.
    private static void Swap(string prepared, string live, string? backup)
    {
        // Up to five attempts with 200 ms between, about 800 ms of waiting; the fifth IOException
        // propagates.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // With backup null, File.Replace discards the file it replaces.
                if (File.Exists(live)) File.Replace(prepared, live, backup, ignoreMetadataErrors: true);
                else File.Move(prepared, live);
                return;
            }
            catch (IOException) when (attempt < 5) { Thread.Sleep(200); }
        }
    }

    /// Puts the original database back when an encryption stopped after setting it aside but before the encrypted copy took its place, then removes the marker.
    private void RecoverInterruptedEncryption()
    {
        string marker = Path.Combine(DataDirectory, PendingEncryptionMarker);
        if (!File.Exists(marker)) return;

        // GetFileName keeps the recorded name inside the originals folder whatever the marker
        // contains.
        string kept = Path.Combine(OriginalsDirectory, Path.GetFileName(File.ReadAllText(marker).Trim()));
        // Moved back only when the database is missing; if the encrypted copy is already in place,
        // the original stays kept.
        if (!File.Exists(DatabasePath) && File.Exists(kept)) File.Move(kept, DatabasePath);

        File.Delete(marker);
    }

    /// A leftover journal means an unfinished write; the database is opened once before anything is copied from it.
    private static void RollBackUnfinishedWrite(string plainDatabase)
    {
        if (!File.Exists(plainDatabase + "-journal")) return;
        using SqliteConnection connection = Db.OpenDirect(plainDatabase, null, readOnly: false);
        using SqliteCommand check = connection.CreateCommand();
        // The result is discarded; the query only makes the connection actually read the file.
        check.CommandText = "SELECT COUNT(*) FROM sqlite_master";
        check.ExecuteScalar();
    }

    /// Moves a database that cannot be opened out of the live database's place; an empty one is simply removed. The current recovery record, if any, is copied next to it.
    private void SetAsideUnreadableDatabase()
    {
        string path = DatabasePath;
        if (!File.Exists(path)) return;
        // A zero-length file holds no data, so it is deleted rather than kept.
        if (new FileInfo(path).Length == 0) { File.Delete(path); return; }

        string kept = Unused(UnreadableDirectory, "belvirel", ".db");
        string record = _vault.PathOf("recovery.json");
        // Stored beside it under the same stem, for example belvirel-<stamp>.recovery.json next to
        // belvirel-<stamp>.db.
        if (File.Exists(record)) File.Copy(record, Path.ChangeExtension(kept, ".recovery.json"));
        File.Move(path, kept);
    }

    private static string Unused(string directory, string name, string extension)
    {
        Directory.CreateDirectory(directory);
        string stamp = Stamp();
        string path = Path.Combine(directory, name + "-" + stamp + extension);
        // Collisions become name-stamp-2, name-stamp-3 and so on; the first try has no number.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(directory, $"{name}-{stamp}-{n}{extension}");
        return path;
    }

    /// Refuses to start when the drive lacks room for the copies an operation makes; skipped where free space cannot be read.
    private void RequireFreeSpace(long bytes)
    {
        try
        {
            DriveInfo drive = new(Path.GetPathRoot(DataDirectory)!);
            // A 16 MB margin on top of the requested size.
            if (drive.AvailableFreeSpace < bytes + 16 * 1024 * 1024L)
                throw new LabException("There is not enough free disk space to do this safely. Free some space and try again.");
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { /* best-effort: ignore */ }
    }

    private string Stage(string purpose)
    {
        Directory.CreateDirectory(TempDirectory);
        // A fresh GUID per call, so concurrent or repeated stages never share a file.
        return Path.Combine(TempDirectory, $"{purpose}-{Guid.NewGuid():N}.db");
    }

    private void ClearTemp()
    {
        if (!Directory.Exists(TempDirectory)) return;
        // Only files are swept; subfolders are left.
        foreach (string file in Directory.GetFiles(TempDirectory))
            TryDelete(file);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort: ignore */ }
    }

    /// Overwrites the file with zeros before deleting it, so its contents are not left intact on the disk.
    private static void WipeAndDelete(string path)
    {
        // Clears read-only so the file can be opened for writing.
        File.SetAttributes(path, FileAttributes.Normal);
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.WriteThrough))
        {
            byte[] zeros = new byte[64 * 1024];
            long remaining = stream.Length;
            // The last chunk is shortened: a 100 KiB file gets 64 KiB then 36 KiB of zeros.
            while (remaining > 0) { stream.Write(zeros, 0, (int)Math.Min(zeros.Length, remaining)); remaining -= zeros.Length; }
            stream.Flush(flushToDisk: true);
        }
        File.Delete(path);
    }

    // Fixed culture, so file names always carry the same digits.
    private static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
}
