/*
 * Sorts license validation results into continuable or not: an expired license and a reached seat
 * or floating seat limit are continuable, and every other result is not.
 */
using RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo;

namespace RenroRix.PlanaryAutoCAD.Common.Licensing
{
    public static class LicenseValidationResultHelper
    {
        /// <summary>
        /// The statuses whose dialog rows offer Continue.
        /// </summary>
        public static bool IsContinuable(LicenseValidationResult status)
        {
            return status == LicenseValidationResult.LicenseExpired
                || status == LicenseValidationResult.MaxSeatsLimitReached
                || status == LicenseValidationResult.MaxFloatingSeatsLimitReached;
        }
    }
}
