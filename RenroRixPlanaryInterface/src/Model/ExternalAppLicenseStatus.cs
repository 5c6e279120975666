/*
 * Holds one flag, sent to the companion by SendLicenseStatus, reporting an invalid license key.
 */
namespace RenroRix.PlanaryInterface.Model
{
    public class ExternalAppLicenseStatus
    {
        public bool LicenseKeyInvalid { get; set; }
    }
}
