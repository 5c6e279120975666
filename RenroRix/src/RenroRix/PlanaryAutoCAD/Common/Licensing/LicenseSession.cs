using System.Threading;

namespace RenroRix.PlanaryAutoCAD.Common.Licensing
{
    /// <summary>
    /// Holds LicenseValidator.SyncRoot, so that a login and a keep-alive never validate at once.
    /// </summary>
    public static class LicenseSession
    {
        public static void Begin()
        {
            Monitor.Enter(LicenseValidator.SyncRoot);
        }

        public static void End()
        {
            Monitor.Exit(LicenseValidator.SyncRoot);
        }
    }
}
