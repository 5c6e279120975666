using System.Collections.Generic;

namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Action represents the markers number that was created
    /// </summary>
    public class PickComponentAction
    {
        /// <summary>
        /// Type of object picked
        /// </summary>
        public PickComponentType Type { get; set; }

        /// <summary>
        /// Either created by Revit or imported from Planary Cloud
        /// </summary>
        public string PlanaryTabId { get; set; }

        /// <summary>
        /// This is the reference number of the object in the external app being picked
        /// </summary>
        public string PlanaryComponentId { get; set; }

        /// <summary>
        /// Only revit supports this value. Always set to Zero for autocad
        /// </summary>
        public int? ElementId { get; set; }

        /// <summary>
        /// Only autocad supports this value. Always empty for revit for now
        /// </summary>
        public List<long> BlockIds { get; set; }

        /// <summary>
        /// Parameterless constructor for deserialisation; BlockIds stays null until set.
        /// </summary>
        public PickComponentAction()
        {
        }
    }
}
