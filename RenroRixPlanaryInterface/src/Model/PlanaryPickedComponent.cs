namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Container for objects picked in the external app programa
    /// </summary>
    public class PlanaryPickedComponent
    {
        /// <summary>
        /// Filled Region Id planary in the external app
        /// </summary>
        public string PlanaryId { get; set; }

        /// <summary>
        /// Revit Value Only. AutoCAD won't support the value
        /// </summary>
        public long? ElementId { get; set; }

        /// <summary>
        /// AutoCAD Value only. Revit won't support the value
        /// </summary>
        public System.Collections.Generic.List<long> BlockIds { get; set; }

        /// <summary>
        /// If one request point to multiple one, only the first one will show up and will be converted to filled region
        /// This is a limitation of Planary which only handles one polygon per planary tab for lands and site
        /// </summary>
        public PlanaryFilledRegion FilledRegion { get; set; }

        /// <summary>
        /// If one request point to multiple one, only the first one will show up and will be converted to a line
        /// This is a limitation of Planary which only handles one polyline per planary tab for lands and site
        /// </summary>
        public PlanaryLine Line { get; set; }

        /// <summary>
        /// The block list is stored as given, not copied, so later changes to it by the caller show
        /// through.
        /// </summary>
        public PlanaryPickedComponent(string planaryId, long? elementId, System.Collections.Generic.List<long> blockIds)
        {
            PlanaryId = planaryId;
            ElementId = elementId;
            BlockIds = blockIds;
        }
    }
}
