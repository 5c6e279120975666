using System.Collections.Generic;

namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Starts the component picking process in the add component screen shown only when the user presses the + button
    /// </summary>
    public class PlanaryAddComponentRequest
    {
        /// <summary>
        /// Picking actions to validate
        /// This is a list to support future multi picking operations
        /// </summary>
        public List<PickComponentAction> PickActions { get; set; }
    }

    /// <summary>
    /// Result of the component adding process
    /// </summary>
    public class PlanaryAddComponentResponse
    {
        /// <summary>
        /// Area unit with all spaces of buildings
        /// </summary>
        public string AreaUnits { get; set; }

        /// <summary>
        /// Length unit with all lines
        /// </summary>
        public string LengthUnits { get; set; }

        /// <summary>
        /// Pciked Elements are part of the components. Right now only Filled Region is used
        /// </summary>
        public List<PlanaryPickedComponent> PickedComponents { get; set; }

        /// <summary>
        /// The list starts empty so callers can add picked components without a null check.
        /// </summary>
        public PlanaryAddComponentResponse()
        {
            PickedComponents = new List<PlanaryPickedComponent>();
        }
    }
}
