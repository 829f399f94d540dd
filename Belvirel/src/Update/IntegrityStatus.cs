namespace Belvirel.Update;

/// <summary>
/// Ok is the zero value, so default(IntegrityStatus) equals Ok. Skipped is the value that marks a
/// check that was not run.
/// </summary>
internal enum IntegrityStatus
{
    /// <summary>Every payload file matches the signed manifest.</summary>
    Ok,
    /// <summary>manifest.json is absent.</summary>
    MissingManifest,
    /// <summary>manifest.json fails signature verification.</summary>
    InvalidSignature,
    /// <summary>A file listed in the manifest is missing on disk.</summary>
    FileMissing,
    /// <summary>A file's hash does not match the manifest.</summary>
    HashMismatch,
    /// <summary>The integrity check was not performed.</summary>
    Skipped
}
