using System.Collections.Generic;


namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// After ondelete event is validated and approved, the external app will know what component was deleted and which tab the deletion took place
    /// </summary>
    public class PlanaryComponentDeleteRequest
    {
        /// <summary>
        /// Tab in which the deletion happened.
        /// </summary>
        public string PlanaryTabId { get; set; }

        /// <summary>
        /// Identifiers of every component removed in that tab.
        /// </summary>
        public List<string> DeletedComponentPlanaryIds { get; set; }
    }
}
