/*
 * Holds a license key string in a single settable property.
 */
namespace RenroRix.PlanaryAutoCAD.PluginCommands.Common.Licensing
{
    public class SettingsFile
    {
        public string LicenseKey { get; set; }
    }
}
