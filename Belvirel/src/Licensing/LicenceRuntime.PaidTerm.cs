using Cynedex.Licensing;

namespace Belvirel.Licensing
{
    internal static partial class LicenceRuntime
    {
        /// <summary>A usable paid package plan (any known type but trial) that has an expiry date.</summary>
        public static bool IsPaidTerm =>
            IsLicensed && Current!.License!.Claims.Type != LicenseType.Trial
            && LicenseType.IsKnown(Current!.License!.Claims.Type)
            && Current!.License!.Claims.ExpiresUtc is not null;
    }
}
