namespace Belvirel.Data;

public sealed partial class LabTest
{
    /// <summary>True when either female limit is set; a single limit is enough.</summary>
    public bool HasFemaleRange => RefLowFemale.HasValue || RefHighFemale.HasValue;
}
