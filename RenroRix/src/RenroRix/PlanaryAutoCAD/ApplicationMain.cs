/*
 * AutoCAD calls Initialize on load, creating an ApplicationHost from a StringTable string and this
 * assembly; Terminate does nothing.
 */
using Autodesk.AutoCAD.Runtime;
using System.Reflection;
using PlanaryHosting;
using StringDecoding;

namespace RenroRix.PlanaryAutoCAD
{
    public class ApplicationMain : IExtensionApplication
    {
        public void Initialize()
        {
            // The created host is not kept in any field here.
            new ApplicationHost(StringTable.GetString(), Assembly.GetAssembly(typeof(ApplicationMain)));
        }

        public void Terminate()
        {
        }
    }
}
