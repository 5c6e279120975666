namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Minimum set of fields sent by the external app after fetching the object from the license manager
    /// </summary>
    public class SetExternalAppConfiguration
    {
        /// <summary>
        /// Whether it is Revit or AutoCAD or other app, this is userful for Planary to show a different set of tools per app
        /// </summary>
        public ExternalAppType ExternalAppType { get; set; }

        /// <summary>
        /// Semantic version of the external app. Minor patches are identified by the fourth number eg 4.1.1.8
        /// </summary>
        public string PlanaryVersion { get; set; }

        /// <summary>
        /// License if trial or license verified. Never null unless not yet connected to a license server
        /// </summary>
        public string SubscriptionId { get; set; }

        /// <summary>
        /// Name of the user computer
        /// </summary>
        public string ComputerName { get; set; }

        /// <summary>
        /// The license server will periodically check the subscription, so this is not a permanent status
        /// </summary>
        public bool LicenseKeyInvalid { get; set; }

        /// <summary>
        /// If Planary is being opened inside an AutoCAD or Revit project that already included some Planary markers, the location of those markers is communnicated
        /// and the 4D views will be available to the user
        /// </summary>
        public PlanaryPoint ExternalAppMarkerLocation { get; set; }

        /// <summary>
        /// What type of marker is it. Used for convert length and areas such as insertion point and ground height
        /// </summary>
        public string ExternalAppMarkerLengthUnits { get; set; }
    }
}
