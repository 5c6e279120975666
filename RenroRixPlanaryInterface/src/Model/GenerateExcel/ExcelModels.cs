using System.Collections.Generic;
using System.Linq;
using UnitsNet.Units;

namespace RenroRix.PlanaryInterface.Model.GenerateExcel
{
    /// <summary>
    /// Building in the Excel Searcher page representing each building
    /// </summary>
    public class ExcelBuilding
    {
        public string Name { get; set; }

        /// <summary>
        /// Each part in the building
        /// Each part has a group of floors with different sizes, colors, category settings, etc
        /// </summary>
        public List<ExcelBuildingPart> Parts { get; set; }
    }

    /// <summary>
    /// Each part of the building with floors, undergrounds, parkings and structures
    /// </summary>
    public class ExcelBuildingPart
    {
        public float Area { get; set; }

        /// <summary>
        /// Default floor configuration defines the number of floors and the default space usage configuration and height setting
        /// </summary>
        public ExportedFloorConfiguration DefaultFloor { get; set; }

        /// <summary>
        /// Portions of the building can have different space usage and height settings per floor
        /// </summary>
        public List<ExportedFloorConfiguration> CustomFloors { get; set; }

        /// <summary>
        /// Number of floors, both above and below ground part of the building
        /// </summary>
        public int NumberOfFloors { get; set; }

        /// <summary>
        /// Section this building part belongs to
        /// </summary>
        public string SectionId { get; set; }

        /// <summary>
        /// Implemented in v5.0
        /// Is the building below the ground
        /// </summary>
        public bool IsUnderground { get; set; }

        /// <summary>
        /// Implemented in v5.0
        /// Underground parking and parkings not underground
        /// </summary>
        public List<ExcelBuildingPart> Parts { get; set; }

        /// <summary>
        /// One long list containing each floors name, both underground and above ground. 
        /// The name list is ordered with all underground floors first.
        /// </summary>
        public List<string> FloorNames { get; set; }

        /// <summary>
        /// Returns a floor configuration at a certain story
        /// </summary>
        /// <param name="floor"></param>
        /// <returns></returns>
        public ExportedFloorConfiguration GetFloorAtLevel(int floor)
        {
            // The null-conditional after Where has no effect because Where never returns null; a
            // null CustomFloors list still throws. Only the first match for the story is returned.
            var customFloor = CustomFloors.Where(x => x.Story == floor)?.FirstOrDefault();

            if (customFloor != null)
            {
                return customFloor;
            }
            else
            {
                // Stories without a custom entry use DefaultFloor, which may itself be null.
                return DefaultFloor;
            }
        }
    }

    /// <summary>
    /// Building section with its guid and name reference
    /// </summary>
    public class ExcelBuildingSection
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Parcel in the Land Tab list, but also the subparcels encluded in building sites
    /// </summary>
    public class ExcelLandUse
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Color used to display the geometry in the map and the color plot area
        /// </summary>
        public string Color { get; set; }
    }

    /// <summary>
    /// Statistic that appears in the first rows of the excel generater
    /// Only used for Planary Cloud. Can be updated via Planary UI
    /// </summary>
    public class ExcelCustomStat
    {
        /// <summary>
        /// Name of the stat
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Implemented in v4.6
        /// Value of the state. Used in number of digits format. 1234.56 with 2 digits is 1,234.56 for US and 1.234,56€ for EU users
        /// </summary>
        public double? Value { get; set; }

        /// <summary>
        /// Implemented in v4.6
        /// Appends a suffix to the end of the value
        /// Value is used by the preview and in the excel
        /// Unit follows user prefereces. During the export, the InPreferedAreaUnit method should be used to convert to the user unit
        /// </summary>
        public ExcelCustomStatType StatSuffix { get; set; }

        /// <summary>
        /// Implemented in v4.6
        /// Number of digits for the Value
        /// </summary>
        public int? DecimalDigits { get; set; }
    }

    /// <summary>
    /// Implemented in v4.0
    /// Space usage reference
    /// </summary>
    public class ExcelBuildingSpaceUse
    {
        /// <summary>
        /// Guid
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// HEX string for the excel color
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// True if the space use is counted towards the TFA
        /// This space is only counted once towards the TFA, even in instances of duplciated space uses of the same type
        /// </summary>
        public bool IncludeInTFA { get; set; }

        /// <summary>
        /// Planary also has a GFA field, not compliant with ANSI and created based on requests of Planary clients.
        /// Not counted once, even if duplicated in different floors
        /// </summary>
        public bool IncludeInGFA { get; set; }

        /// <summary>
        /// Floor efficiency from 0 to 1
        /// </summary>
        public double Efficiency { get; set; }

        /// <summary>
        /// Space efficiency from 0 to 1. Sellable efficiency is the area a space is marketed both for rent and sell
        /// Eg. A elevator that cannot be wdiely known by the public, with an internal layout consistent with the type of building
        /// </summary>
        public double SellEfficiency { get; set; }
    }

    /// <summary>
    /// Same fields as ExcelBuildingSpaceUse, kept as a separate type for parking uses.
    /// </summary>
    public class ExcelParkingSpaceUse
    {
        ///<inheritdoc cref="ExcelBuildingSpaceUse.Id"/>
        public string Id { get; set; }

        ///<inheritdoc cref="ExcelBuildingSpaceUse.Name"/>
        public string Name { get; set; }

        ///<inheritdoc cref="ExcelBuildingSpaceUse.Color"/>
        public string Color { get; set; }

        ///<inheritdoc cref="ExcelBuildingSpaceUse.IncludeInTFA"/>
        public bool IncludeInTFA { get; set; }

        ///<inheritdoc cref="ExcelBuildingSpaceUse.IncludeInGFA"/>
        public bool IncludeInGFA { get; set; }

        ///<inheritdoc cref="ExcelBuildingSpaceUse.Efficiency"/>
        public double Efficiency { get; set; }

        ///<inheritdoc cref="ExcelBuildingSpaceUse.SellEfficiency"/>
        public double SellEfficiency { get; set; }
    }

    /// <summary>
    /// Building Site with lands and buildings
    /// </summary>
    public class ExcelSite
    {
        /// <summary>
        /// Name given by the user, must be unique in each site
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Area of the site in the user unit preference
        /// </summary>
        public float Area { get; set; }

        /// <summary>
        /// Each building in the site
        /// </summary>
        public List<ExcelBuilding> Buildings { get; set; }
    }

    /// <summary>
    /// Implemented in v4.0
    /// Distribution of each space usafe type in the building
    /// </summary>
    public class ExcelSpaceDistribution
    {
        /// <summary>
        /// Guid matching the object in BuildingSpaceUses or ParkingsSpaceUses
        /// </summary>
        public string SpaceUseId { get; set; }

        /// <summary>
        /// Display name shown next to the distribution value.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Area array if the values are in square area, or value if in count
        /// </summary>
        public double AreaOrAmount { get; set; }

        /// <summary>
        /// Percent relative to the Area or the value, depending on which the values are not null
        /// </summary>
        public double? Percent { get; set; }
    }

    /// <summary>
    /// Implemented in v4.6
    /// Unit mix by the number of such units in residential, sleeping or commercial rental units. Includes the value and percent of the whole in the siet
    /// </summary>
    public class ExcelUnitMix
    {
        public string Name { get; set; }

        /// <summary>
        /// Count of this unit
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Percentage relative to other units
        /// </summary>
        public float Percentage { get; set; }
    }

    /// <summary>
    /// Request object sent to the planary application containing all elements used in the excel page
    /// </summary>
    public class GenerateExcelRequest
    {
        /// <summary>
        /// True if the ft² unit is selected in preferences
        /// </summary>
        public bool ShowFeetUnits { get; set; }

        /// <summary>
        /// True if the m² unit is selected in preferences
        /// </summary>
        public bool ShowMetersUnits { get; set; }

        /// <summary>
        /// Name of the project, used for the title of the Excel page
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// Unit of measure the user has in his preferences
        /// Length only
        /// </summary>
        public string UserPreferredLengthUnits { get; set; }

        /// <summary>
        /// Unit of measure the user has in his preferences
        /// Area only
        /// </summary>
        public string UserPreferredAreaUnits { get; set; }

        /// <summary>
        /// Returns the unit we should use in planary
        /// </summary>
        /// <returns></returns>
        public AreaUnit GetAreaUnitFromPlanaryInput()
        {
            // Only the exact strings "ft2" and "m2" are recognised; case differences, null or any
            // other value fall back to square metres.
            switch (this.UserPreferredAreaUnits)
            {
                case "ft2":
                    return AreaUnit.SquareFoot;
                case "m2":
                    return AreaUnit.SquareMeter;
                default:
                    return AreaUnit.SquareMeter;
            }
        }

        /// <summary>
        /// Returns the unit we should use in planary
        /// </summary>
        /// <returns></returns>
        public LengthUnit GetLengthUnitFromPlanaryInput()
        {
            // Only the exact strings "ft" and "m" are recognised; null or anything else falls back
            // to metres.
            switch (this.UserPreferredLengthUnits)
            {
                case "ft":
                    return LengthUnit.Foot;
                case "m":
                    return LengthUnit.Meter;
                default:
                    return LengthUnit.Meter;
            }
        }

        /// <summary>
        /// Identifier showing the perimeter of the building, filled foundations, and square space
        /// Used in the Land Use of both Site and Land Use
        /// </summary>
        public string PreviewImageBase64 { get; set; }

        ///<inheritdoc cref="ExcelCustomStat.Value"/>
        public float TFA { get; set; }
        ///<inheritdoc cref="ExcelCustomStat.Name"/>
        public string TFAName { get; set; }
        ///<inheritdoc cref="ExcelStatsToInclude.TFA"/>
        public bool ShowTFA { get; set; }

        ///<inheritdoc cref="ExcelCustomStat.Value"/>
        public float GFA { get; set; }
        ///<inheritdoc cref="ExcelCustomStat.Name"/>
        public string GFAName { get; set; }
        ///<inheritdoc cref="ExcelStatsToInclude.GFA"/>
        public bool ShowGFA { get; set; }

        /// <summary>
        /// Area of sites used in the scenario. Shown in the stats section
        /// Some sites might not have ground floor buildings and are not counted towards this value
        /// </summary>
        public float TotalSiteArea { get; set; }
        /// <summary>
        /// Label shown beside TotalSiteArea.
        /// </summary>
        public string SiteAreaName { get; set; }

        /// <summary>
        /// Value and label of the BCR stat.
        /// </summary>
        public float BCR { get; set; }
        public string BCRName { get; set; }

        /// <summary>
        /// Value and label of the FSI stat.
        /// </summary>
        public float FSI { get; set; }
        public string FSIName { get; set; }

        /// <summary>
        /// Value and label of the unit count stat.
        /// </summary>
        public float Units { get; set; }
        public string UnitsName { get; set; }

        ///<inheritdoc cref="ExcelCustomStat.Value"/>
        public float NSA { get; set; }
        ///<inheritdoc cref="ExcelCustomStat.Name"/>
        public string NSAName { get; set; }
        ///<inheritdoc cref="ExcelStatsToInclude.NSA"/>
        public bool ShowNSA { get; set; }

        /// <summary>
        /// Height of the highest building part in the Site in the user preferred unit
        /// </summary>
        public float MaxBuildingHeight { get; set; }
        /// <summary>
        /// Label shown beside MaxBuildingHeight.
        /// </summary>
        public string MaxBuildingHeightName { get; set; }

        /// <summary>
        /// Value and label of the storey count stat.
        /// </summary>
        public float Storeys { get; set; }
        public string StoreysName { get; set; }

        /// <summary>
        /// Total amount of space categorized as car parking in the scenario
        /// </summary>
        public float ProvidedParkingSpots { get; set; }

        /// <summary>
        /// Parking required based on the building parking squqre footage and the local parking policies
        /// </summary>
        public float RequiredParkingSpots { get; set; }
        /// <summary>
        /// Label shown for the parking stat.
        /// </summary>
        public string ParkingName { get; set; }

        public float AvgUnitSize { get; set; }

        /// <summary>
        /// Planary only supports ft² and m², and depending on the unit settings, this section should display neither, one, or both
        /// </summary>
        /// <returns></returns>
        public List<string> GetDiplayedUnitsHeadersArea()
        {
            // Order is always metres first, then feet; with both flags false the list is empty, so
            // zero columns are shown.
            var results = new List<string>();

            if (this.ShowMetersUnits)
            {
                results.Add("m²");
            }

            if (this.ShowFeetUnits)
            {
                results.Add("ft²");
            }

            return results;
        }

        /// <summary>
        /// Planary only supports ft² and m²
        /// </summary>
        /// <returns></returns>
        public List<string> GetDiplayedUnitsHeadersLength()
        {
            var results = new List<string>();

            // Uses the same flags as the area headers, so length and area columns always match in
            // count and order.
            if (this.ShowMetersUnits)
            {
                results.Add("m");
            }

            if (this.ShowFeetUnits)
            {
                results.Add("ft");
            }

            return results;
        }

        /// <summary>
        /// Implemented in v4.0
        /// Spaces are the sum of all floors, so for example a residential unit in two floors would be marked as [2 floors, 2 space uses]
        /// The space uses defined by the user and their configurations
        /// </summary>
        public List<ExcelBuildingSpaceUse> BuildingSpaceUses { get; set; }

        /// <summary>
        /// Implemented in v4.0
        /// The parking space uses defined by the user and their configurations
        /// For site parking space, instance the parking with the Id identified in the excel site sheet
        /// For regular building parkings should look in the building sheet
        /// </summary>
        public List<ExcelParkingSpaceUse> ParkingSpaceUsesForBuildings { get; set; }
        /// <summary>
        /// Parking uses for land parcels, kept apart from those used in buildings.
        /// </summary>
        public List<ExcelParkingSpaceUse> ParkingSpaceUsesForLands { get; set; }

        /// <summary>
        /// Miltiple land parcels with their own space usage and area distribution
        /// </summary>
        public List<ExcelLandUse> LandUses { get; set; }

        /// <summary>
        /// Used in Land Use table under the Building Section column
        /// </summary>
        public List<ExcelBuildingSection> BuildingSections { get; set; }

        /// <summary>
        /// Multiple sites with lands and buildings
        /// </summary>
        public List<ExcelSite> Sites { get; set; }

        /// <summary>
        /// Implemented in v4.6
        /// Unit Mix is the unit distribution in the sites for residential and rental units
        /// </summary>
        public List<ExcelUnitMix> UnitMix { get; set; }

        /// <summary>
        /// Implemented in v4.0
        /// Distribution of the various space uses per building site
        /// </summary>
        public List<ExcelSpaceDistribution> BuildingSpaceDistributions { get; set; }
        /// <summary>
        /// Further space distributions for lands: all land, buildable land only, and lots.
        /// </summary>
        public List<ExcelSpaceDistribution> LandSpaceDistributions { get; set; }
        public List<ExcelSpaceDistribution> LandSpaceDistributionsBuildableOnly { get; set; }
        public List<ExcelSpaceDistribution> LandSpaceDistributionsLots { get; set; }

        /// <summary>
        /// Implemented in v4.6
        /// Used in the first rows of the excel, below the building pictures
        /// Mostly used in planary cloud, where custom stats can be inputed
        /// </summary>
        public List<ExcelCustomStat> CustomStats { get; set; }
    }
}
