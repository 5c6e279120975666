using System.Collections.Generic;
using System.Linq;

namespace RenroRix.PlanaryInterface.Model.GenerateExcel
{
    /// <summary>
    /// Share of one space use on a floor, linked to its use by BuildingSpaceId.
    /// </summary>
    public class BuildingSpaceConfiguration
    {
        /// <summary>
        /// Id of the space this configuration represents
        /// </summary>
        public string BuildingSpaceId { get; set; }

        /// <summary>
        /// Percentage this space represents from 0 to 1, relative to the rentable area of the floor
        /// </summary>
        public float Percentage { get; set; }
    }

    /// <summary>
    /// Settings of one floor or of the default floor shared by every floor without its own entry.
    /// </summary>
    public class ExportedFloorConfiguration
    {
        /// <summary>
        /// Story Level. 2 is the second floor, 3 is the third floor and so on
        /// </summary>
        public int? Story { get; set; }

        /// <summary>
        /// Implemented in v4.6
        /// Extract each space from each floor
        /// </summary>
        public List<BuildingSpaceConfiguration> BuildingSpaceUsesId { get; set; }

        /// <summary>
        /// Height of the floor in the unit desired by the user
        /// </summary>
        public float FloorHeight { get; set; }
    }
}
