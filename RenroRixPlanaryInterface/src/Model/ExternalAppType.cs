namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Application the communication is being processed with. Used for specific logics of Revit and AutoCAD Apps
    /// </summary>
    public enum ExternalAppType
    {
        /// <summary>
        /// Revit is the default value, so an unset ExternalAppType reads as Revit.
        /// </summary>
        Revit,
        AutoCAD
    }
}
