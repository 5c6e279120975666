using System.Reflection;
using RenroRix.PlanaryAutoCAD.Common.Licensing;

namespace PlanaryHosting
{
    /// <summary>
    /// Hosts the plug-in in AutoCAD: it sets up the licence validator of the plug-in's assembly.
    /// </summary>
    public class ApplicationHost
    {
        public ApplicationHost(string setting, Assembly assembly)
        {
            new LicenseValidator(setting, assembly);
        }
    }
}
