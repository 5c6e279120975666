/*
 * Named nested building with child parts and an offset height; Children starts null because
 * nothing initialises it.
 */
namespace RenroRix.PlanaryInterface.Model
{
    using System.Collections.Generic;

    public class PlanaryNestedBuilding
    {
        public string Name { get; set; }
        public System.Collections.Generic.List<PlanaryNestedBuildingPart> Children { get; set; }
        public double OffsetHeight { get; set; }
    }
}
