using System.Collections.Generic;

namespace RenroRix.PlanaryInterface.Model.GenerateMass
{
    /// <summary>
    /// Payload for GenerateMass which sends all labels in the project geometries
    /// </summary>
    public class GenerateMassingRequest
    {
        /// <summary>
        /// Unit of measure the user has in his preferences
        /// </summary>
        public string UserPreferredLengthUnits { get; set; }

        /// <summary>
        /// Each building group in the project
        /// </summary>
        public List<PlanaryNestedBuilding> Buildings { get; set; }

        /// <summary>
        /// Implemented in v4.6
        /// Angular planes that produce a metric diagram per angle
        /// </summary>
        public List<PlanaryAngularPlane> AngularPlanes { get; set; }
    }
}
