namespace Belvirel.Security;

/// <summary>The cost settings of the password key derivation.</summary>
internal sealed record KdfCost(int MemoryKiB, int Iterations, int Parallelism)
{
    /// <summary>
    /// 65536 KiB is 64 MiB, with three passes and one lane, which is within IsAcceptable.
    /// </summary>
    public static readonly KdfCost Standard = new(65536, 3, 1);

    public bool IsAcceptable =>
        MemoryKiB is >= 8192 and <= 1048576
        && Iterations is >= 1 and <= 16
        && Parallelism is >= 1 and <= 8;
}
