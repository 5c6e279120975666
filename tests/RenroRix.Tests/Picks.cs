using System.Linq;
using RenroRix.PlanaryInterface.Model;

namespace RenroRix.Tests
{
    /// <summary>
    /// Planary's pick requests.
    /// </summary>
    public static class Picks
    {
        public static PlanaryAddComponentRequest Of(params PickComponentAction[] actions) => new PlanaryAddComponentRequest { PickActions = actions.ToList() };

        /// <summary>
        /// Relinks the entity of that handle, inside the block references given; a null handle
        /// asks the user to pick.
        /// </summary>
        public static PickComponentAction Action(PickComponentType type, string id, long? handle = null, params long[] blockIds)
        {
            return new PickComponentAction { Type = type, PlanaryTabId = type + "-tab", PlanaryComponentId = id, ElementId = (int?)handle, BlockIds = blockIds.ToList() };
        }
    }
}
