using System.Collections.Generic;
using UnitsNet.Units;

namespace RenroRix.PlanaryInterface.Model.GenerateMass
{
    /// <summary>
    /// Payload for GenerateLevels, listing the buildings whose floors become levels in the host
    /// application.
    /// </summary>
    public class GenerateLevelsRequest
    {
        /// <summary>
        /// Unit of measure the user has in his preferences
        /// Length only
        /// </summary>
        public string UserPreferredLengthUnits { get; set; }

        /// <summary>
        /// Buildings to produce levels for; the unit of their heights is given by
        /// UserPreferredLengthUnits.
        /// </summary>
        public List<PlanaryNestedBuilding> Buildings { get; set; }

    }
}
