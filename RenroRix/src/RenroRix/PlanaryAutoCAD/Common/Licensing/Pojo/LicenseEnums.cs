/*
 * Two int-backed enums with fixed numeric codes: one names a session action (login, keep-alive,
 * logout), the other names the result of a license check.
 */
namespace RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo
{
    public enum EndUserAction : int
    {
        /// <summary>
        /// Being 0, Unset is what an uninitialized field of this enum holds.
        /// </summary>
        Unset = 0,
        Login = 10,
        KeepAlive = 20,
        Logout = 30,
    }

    public enum LicenseValidationResult : int
    {
        /// <summary>
        /// Unset is likewise the default value here.
        /// </summary>
        Unset = 0,
        GenericError = 1,
        Valid = 10,
        InvalidLicenseKey = 20,
        LicenseExpired = 30,
        TrialSecondUse = 35,
        MaxSeatsLimitReached = 40,
        BadLicenseServerResponse = 50,
        LicenseServerInaccessible = 60,
        PleaseUpgrade = 70,
        MaxFloatingSeatsLimitReached = 80,
        KeepAliveSuccessfully = 90,
        LoggedOutSuccessfully = 100,
    }
}
