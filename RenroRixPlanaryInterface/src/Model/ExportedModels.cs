using RenroRix.PlanaryInterface.Model.GenerateExcel;
using System.Collections.Generic;
using System.Linq;

namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Graph interface of a building Part compatible with all clients
    /// Planary supports vertical displacement by default
    /// The story is calculated by by floor count plus the FloorChanges affecting it
    /// </summary>
    public class PlanaryNestedBuildingPart
    {
        /// <summary>
        /// Implemented in v4.4
        /// Name of each cusom floor guid
        /// Default to 'Floor (index + 1)' if not present
        /// Also used to know if a custom floor is changed name
        /// </summary>
        public List<string> FloorNames { get; set; }

        /// <summary>
        /// Implemented in v4.0
        /// Default floor uses all the space categories
        /// </summary>
        public ExportedFloorConfiguration DefaultFloor { get; set; }

        /// <summary>
        /// Implemented in v4.0
        /// Custom floors allows to change the height per floor and the space categories used
        /// </summary>
        public List<ExportedFloorConfiguration> CustomFloors { get; set; }

        /// <summary>
        /// Implemented in v4.0
        /// The count of the floors, including the custom ones
        /// </summary>
        public int NumberOfFloors { get; set; }

        /// <summary>
        /// Implemented in v5.0.5
        /// Polygons of the shape
        /// </summary>
        public List<PlanaryPolygon> Polygons { get; set; }

        /// <summary>
        /// Implemented in v5.0.5
        /// Children building parts, including undergrounds, parkings and structures
        /// </summary>
        public List<PlanaryNestedBuildingPart> Children { get; set; }

        /// <summary>
        /// Implemented in v5.0.3
        /// True if is a parking or underground
        /// </summary>
        public bool IsUnderground { get; set; }

        /// <summary>
        /// Returns a floor configuration at a certain story
        /// </summary>
        /// <param name="floor"></param>
        /// <returns></returns>
        public ExportedFloorConfiguration GetFloorAtLevel(int floor)
        {
            // Only the first custom floor whose Story equals the requested level is used;
            // duplicates with the same Story are ignored. A null Story never matches, and a null
            // CustomFloors list throws here.
            var customFloor = CustomFloors.Where(x => x.Story == floor).FirstOrDefault();

            if (customFloor != null)
            {
                return customFloor;
            }
            else
            {
                // Any level without a custom entry falls back to DefaultFloor, so DefaultFloor
                // must be set before calling.
                return DefaultFloor;
            }
        }

        /// <summary>
        /// Returns the total height of the building in the unit desired by the user
        /// </summary>
        /// <returns></returns>
        public double GetHeight()
        {
            // Default floors are the count not taken by custom floors, e.g. 10 floors with 2
            // custom and a 3.0 default height give 3.0 * 8 = 24.0 before the custom heights are
            // added.
            float height = DefaultFloor.FloorHeight * (NumberOfFloors - CustomFloors.Count);

            // Every custom floor is added once no matter its Story, so a custom floor is assumed
            // to replace one default floor rather than add to the count.
            foreach (var custom in CustomFloors)
            {
                height += custom.FloorHeight;
            }

            // The sum is built in float precision and only widened to double on return.
            return height;
        }
    }

    /// <summary>
    /// Request to build a terrain surface from a grid of elevation samples.
    /// </summary>
    public class GenerateTopographyRequest
    {
        public string LengthUnit { get; set; }
        public double DistanceResolution { get; set; }
        /// <summary>
        /// Jagged grid of elevation values; rows need not share a length in the type itself.
        /// </summary>
        public double[][] Elevations { get; set; }
        public double RotationAngle { get; set; }
    }

    /// <summary>
    /// Types of pickings possible after the user clicks on the std add componnet dialog
    /// </summary>
    public enum PickComponentType
    {
        /// <summary>
        /// None is the default value of the enum, so an unset PickComponentAction.Type reads as
        /// None.
        /// </summary>
        None,
        Site,
        BuildingPart,
        Land,
        AngularPlane
    }
}
