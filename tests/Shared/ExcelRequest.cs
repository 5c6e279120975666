/*
 * Builds one fixed GenerateExcelRequest for tests, filling every list the request carries with a
 * few small values. Floor, Part and Distribution keep the object literal in Build short; Part is
 * public so tests can build their own parts. Many totals in the request agree with the values they
 * summarize, as traced in Build. Each call returns new objects, so a test may change its copy
 * without affecting others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroRix.PlanaryInterface.Model.GenerateExcel;

namespace RenroRix.Tests
{
    /// <summary>
    /// An Excel request with two sites with buildings, parts and custom floors, building and
    /// parking space uses, a unit mix and one custom stat of each suffix.
    /// </summary>
    public static class ExcelRequest
    {
        /// <summary>
        /// A base64 PNG, assigned unchanged as the request's preview image.
        /// </summary>
        public const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAAEElEQVR4nGP4z8DAwMDAAAAJ/gH/QBPDHAAAAABJRU5ErkJggg==";

        /// <summary>
        /// Default floors below pass a null story and the one custom floor passes story 2; each
        /// (id, percentage) pair becomes one space-use share of the floor, in the order given.
        /// </summary>
        private static ExportedFloorConfiguration Floor(int? story, float height, params (string id, float percentage)[] uses)
        {
            return new ExportedFloorConfiguration
            {
                Story = story,
                FloorHeight = height,
                BuildingSpaceUsesId = uses.Select(u => new BuildingSpaceConfiguration { BuildingSpaceId = u.id, Percentage = u.percentage }).ToList(),
            };
        }

        /// <summary>
        /// Every part gets section s1, the only building section in the request, and an empty Parts
        /// list, so parts never nest; the floor names are copied into a list.
        /// </summary>
        public static ExcelBuildingPart Part(float area, int floors, bool underground, ExportedFloorConfiguration defaultFloor, List<ExportedFloorConfiguration> customFloors, params string[] floorNames)
        {
            return new ExcelBuildingPart
            {
                Area = area, NumberOfFloors = floors, IsUnderground = underground, SectionId = "s1", DefaultFloor = defaultFloor,
                CustomFloors = customFloors, FloorNames = floorNames.ToList(), Parts = new List<ExcelBuildingPart>(),
            };
        }

        /// <summary>
        /// Percent stays null unless given, as in the building distributions; the land
        /// distributions pass it.
        /// </summary>
        private static ExcelSpaceDistribution Distribution(string id, string name, double area, double? percent = null)
        {
            return new ExcelSpaceDistribution { SpaceUseId = id, Name = name, AreaOrAmount = area, Percent = percent };
        }

        /// <summary>
        /// Several totals agree: site areas 1000 + 500 = 1500 = TotalSiteArea, building
        /// distributions 1000 + 300 + 200 = 1500 = TFA, land distributions 600 + 400 split 60 and
        /// 40 percent, and unit mix 10 + 15 = 25 = Units at 40 and 60 percent.
        /// </summary>
        public static GenerateExcelRequest Build()
        {
            // A 3 high residential default floor plus a 4 high office floor at story 2 gives 3 + 4
            // = 7, matching MaxBuildingHeight, and two floors, matching Storeys.
            var tower = Part(100, 2, false, Floor(null, 3, ("res", 100)), new List<ExportedFloorConfiguration> { Floor(2, 4, ("off", 100)) }, "A ground", "A top");
            // An underground part whose one floor is all parking, the only space use with
            // IncludeInGFA false.
            var parking = Part(50, 1, true, Floor(null, 3, ("park", 100)), new List<ExportedFloorConfiguration>(), "A parking");
            // Splits one floor evenly between residential and office, giving a floor with two
            // uses.
            var low = Part(200, 1, false, Floor(null, 3, ("res", 50), ("off", 50)), new List<ExportedFloorConfiguration>(), "B ground");
            // CustomStats gets one entry per ExcelCustomStatType value, named after that value, so
            // a new suffix in the enum adds a stat without edits here; each has value 25 shown
            // with one decimal digit.
            return new GenerateExcelRequest
            {
                ShowMetersUnits = true, ShowFeetUnits = true, ProjectName = "Project", UserPreferredLengthUnits = "m", UserPreferredAreaUnits = "m2",
                PreviewImageBase64 = Png,
                TFA = 1500, TFAName = "TFA", ShowTFA = true, GFA = 1155, GFAName = "GFA", ShowGFA = true, NSA = 1010, NSAName = "NSA", ShowNSA = true,
                TotalSiteArea = 1500, SiteAreaName = "Site area", BCR = 45, BCRName = "BCR", FSI = 1.2f, FSIName = "FSI", Units = 25, UnitsName = "Units",
                MaxBuildingHeight = 7, MaxBuildingHeightName = "Height", Storeys = 2, StoreysName = "Storeys",
                RequiredParkingSpots = 12.4f, ProvidedParkingSpots = 15.2f, ParkingName = "Parking", AvgUnitSize = 60,
                BuildingSpaceUses = new List<ExcelBuildingSpaceUse>
                {
                    new ExcelBuildingSpaceUse { Id = "res", Name = "Residential", Color = "#FF0000", IncludeInTFA = true, IncludeInGFA = true, Efficiency = 90, SellEfficiency = 80 },
                    new ExcelBuildingSpaceUse { Id = "off", Name = "Office", Color = "#00FF00", IncludeInTFA = true, IncludeInGFA = true, Efficiency = 85, SellEfficiency = 70 },
                },
                ParkingSpaceUsesForBuildings = new List<ExcelParkingSpaceUse>
                {
                    new ExcelParkingSpaceUse { Id = "park", Name = "Parking", Color = "#0000FF", IncludeInTFA = true, IncludeInGFA = false, Efficiency = 100, SellEfficiency = 100 },
                },
                ParkingSpaceUsesForLands = new List<ExcelParkingSpaceUse> { new ExcelParkingSpaceUse { Id = "lot-park", Name = "Lot parking", Color = "#BBBBBB" } },
                LandUses = new List<ExcelLandUse> { new ExcelLandUse { Id = "green", Name = "Green", Color = "#AAAAAA" } },
                BuildingSections = new List<ExcelBuildingSection> { new ExcelBuildingSection { Id = "s1", Name = "Tower" } },
                Sites = new List<ExcelSite>
                {
                    new ExcelSite { Name = "North", Area = 1000, Buildings = new List<ExcelBuilding> { new ExcelBuilding { Name = "A", Parts = new List<ExcelBuildingPart> { tower, parking } } } },
                    new ExcelSite { Name = "South", Area = 500, Buildings = new List<ExcelBuilding> { new ExcelBuilding { Name = "B", Parts = new List<ExcelBuildingPart> { low } } } },
                },
                UnitMix = new List<ExcelUnitMix> { new ExcelUnitMix { Name = "1 bed", Count = 10, Percentage = 40 }, new ExcelUnitMix { Name = "2 bed", Count = 15, Percentage = 60 } },
                BuildingSpaceDistributions = new List<ExcelSpaceDistribution> { Distribution("res", "Residential", 1000), Distribution("off", "Office", 300), Distribution("park", "Parking", 200) },
                LandSpaceDistributions = new List<ExcelSpaceDistribution> { Distribution("green", "Green", 600, 60), Distribution("lot-park", "Lot parking", 400, 40) },
                LandSpaceDistributionsBuildableOnly = new List<ExcelSpaceDistribution> { Distribution("green", "Green", 600, 100) },
                LandSpaceDistributionsLots = new List<ExcelSpaceDistribution> { Distribution("green", "Lot 1", 250) },
                CustomStats = Enum.GetValues(typeof(ExcelCustomStatType)).Cast<ExcelCustomStatType>()
                    .Select(t => new ExcelCustomStat { Name = t.ToString(), StatSuffix = t, Value = 25, DecimalDigits = 1 }).ToList(),
            };
        }
    }
}
