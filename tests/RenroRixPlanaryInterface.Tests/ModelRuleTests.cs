/*
 * Unit tests for the model rules the export relies on: floor lookup and height of building parts,
 * vertex counting of filled regions, exact point equality, and the mapping of unit strings to
 * units and headers. Floor builds a floor configuration whose story is null for the default floor.
 */
using System.Collections.Generic;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.GenerateExcel;
using UnitsNet.Units;
using Xunit;

namespace RenroRix.PlanaryInterface.Tests
{
    public class ModelRuleTests
    {
        private static ExportedFloorConfiguration Floor(int? story, float height) => new ExportedFloorConfiguration { Story = story, FloorHeight = height };

        [Fact]
        public void GetFloorAtLevelTakesTheFirstCustomFloorOfThatStoryElseTheDefault()
        {
            var first = Floor(2, 4);
            var part = new PlanaryNestedBuildingPart { DefaultFloor = Floor(null, 3), CustomFloors = new List<ExportedFloorConfiguration> { first, Floor(2, 5) } };
            // The Excel part shares the same floor objects, so Assert.Same shows that both types
            // return the stored instance.
            var excelPart = new ExcelBuildingPart { DefaultFloor = part.DefaultFloor, CustomFloors = part.CustomFloors };

            // Two custom floors share story 2, and the first in list order wins. Stories 3 and 1
            // have no custom floor and fall back to the default.
            Assert.Same(first, part.GetFloorAtLevel(2));
            Assert.Same(part.DefaultFloor, part.GetFloorAtLevel(3));
            Assert.Same(first, excelPart.GetFloorAtLevel(2));
            Assert.Same(part.DefaultFloor, excelPart.GetFloorAtLevel(1));
        }

        [Fact]
        public void GetHeightReplacesOneDefaultFloorPerCustomFloor()
        {
            var part = new PlanaryNestedBuildingPart
            {
                NumberOfFloors = 10,
                DefaultFloor = Floor(null, 3),
                CustomFloors = new List<ExportedFloorConfiguration> { Floor(2, 4), Floor(7, 5) },
            };

            // Ten floors with two custom ones: 8 default floors × 3 + 4 + 5 = 33.
            Assert.Equal(3 * 8 + 4 + 5, part.GetHeight());
        }

        [Fact]
        public void TotalVerticesCountsEveryBoundary()
        {
            var outer = new PlanaryPolygon { Points = { new PlanaryPoint(0, 0), new PlanaryPoint(1, 0), new PlanaryPoint(1, 1), new PlanaryPoint(0, 1) } };
            var hole = new PlanaryPolygon { Points = { new PlanaryPoint(0.2, 0.2), new PlanaryPoint(0.4, 0.2), new PlanaryPoint(0.3, 0.4) } };

            // The collection initializers call Add on existing collections, so new regions and
            // polygons must already hold empty lists. That is also why an empty region counts 0.
            Assert.Equal(7, new PlanaryFilledRegion { Polygons = { outer, hole } }.TotalVertices());
            Assert.Equal(0, new PlanaryFilledRegion().TotalVertices());
        }

        [Fact]
        public void PointsAreEqualByExactCoordinates()
        {
            Assert.Equal(new PlanaryPoint(2, 1), new PlanaryPoint(2, 1));
            // There is no tolerance: a difference of 1e-7 in Y makes the points unequal, and
            // comparing with null or a string returns false.
            Assert.NotEqual(new PlanaryPoint(2, 1), new PlanaryPoint(2, 1.0000001));
            Assert.False(new PlanaryPoint(2, 1).Equals(null));
            Assert.False(new PlanaryPoint(2, 1).Equals("(2,1)"));
            // The hash depends only on the coordinates, so equal points built separately hash
            // alike.
            Assert.Equal(9, new PlanaryPoint(2, 1).GetHashCode());
            Assert.Equal(new PlanaryPoint(-1.5, 3).GetHashCode(), new PlanaryPoint(-1.5, 3).GetHashCode());
        }

        [Fact]
        public void UnitGettersKnowOnlyTheExactProtocolValues()
        {
            Assert.Equal(AreaUnit.SquareFoot, new GenerateExcelRequest { UserPreferredAreaUnits = "ft2" }.GetAreaUnitFromPlanaryInput());
            Assert.Equal(AreaUnit.SquareMeter, new GenerateExcelRequest { UserPreferredAreaUnits = "m2" }.GetAreaUnitFromPlanaryInput());
            // Matching is case-sensitive, so "FT2" falls back to square meters, just as an unset
            // length unit falls back to meters.
            Assert.Equal(AreaUnit.SquareMeter, new GenerateExcelRequest { UserPreferredAreaUnits = "FT2" }.GetAreaUnitFromPlanaryInput());
            Assert.Equal(LengthUnit.Foot, new GenerateExcelRequest { UserPreferredLengthUnits = "ft" }.GetLengthUnitFromPlanaryInput());
            Assert.Equal(LengthUnit.Meter, new GenerateExcelRequest().GetLengthUnitFromPlanaryInput());
        }

        [Fact]
        public void UnitHeadersPutMetersBeforeFeet()
        {
            var both = new GenerateExcelRequest { ShowMetersUnits = true, ShowFeetUnits = true };
            var feet = new GenerateExcelRequest { ShowFeetUnits = true };

            // Meters come before feet when both flags are set, and with neither flag the header
            // list is empty.
            Assert.Equal(new[] { "m²", "ft²" }, both.GetDiplayedUnitsHeadersArea());
            Assert.Equal(new[] { "m", "ft" }, both.GetDiplayedUnitsHeadersLength());
            Assert.Equal(new[] { "ft²" }, feet.GetDiplayedUnitsHeadersArea());
            Assert.Empty(new GenerateExcelRequest().GetDiplayedUnitsHeadersLength());
        }
    }
}
