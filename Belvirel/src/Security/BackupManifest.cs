namespace Belvirel.Security;

/// <summary>
/// The authenticated description of a backup: format, product, schema version, the key id,
/// the database size and its SHA-256, sealed with a MAC derived from the data key.
/// </summary>
internal sealed record BackupManifest
{
    public int Format { get; init; } = 1;

    public string Product { get; init; } = "";

    public string AppVersion { get; init; } = "";

    public string Created { get; init; } = "";

    public long SchemaVersion { get; init; }

    public string KeyId { get; init; } = "";

    public long DatabaseBytes { get; init; }

    public string DatabaseSha256 { get; init; } = "";

    public string Mac { get; init; } = "";

    /// <summary>The MAC over every field except <see cref="Mac"/> itself.</summary>
    public string ComputeMac(DataKey key)
    {
        // The subkey label separates this MAC key from other uses of the data key. Changing the
        // label makes existing manifests fail verification.
        byte[] subkey = Crypto.Subkey(key.Bytes, "CyneDex backup manifest v1");
        try
        {
            // Fields are joined with "|" in this fixed order. Reordering or adding fields changes
            // every MAC.
            return Crypto.Mac(subkey, string.Join("|", Format, Product, AppVersion, Created, SchemaVersion, KeyId, DatabaseBytes, DatabaseSha256));
        }
        finally
        {
            // The subkey is zeroed even when Mac throws.
            Crypto.Zero(subkey);
        }
    }
}
