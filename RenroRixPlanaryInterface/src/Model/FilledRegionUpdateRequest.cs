using System;
using System.Collections.Generic;
using System.Linq;
using UnitsNet.Units;

namespace RenroRix.PlanaryInterface.Model
{
    /// <summary>
    /// Planary closed poygons
    /// </summary>
    public class PlanaryFilledRegion
    {
        /// <summary>
        /// Tag of the region, may change in the XYZ export
        /// </summary>
        public string PlanaryId { get; set; }

        /// <summary>
        /// Foreign key of the host, null if tab is not instantiated
        /// </summary>
        public long ElementId { get; set; }

        /// <summary>
        /// Id's of the reference Filled Regions on the invisible parent AutoCAD block on the AutoCAD models
        /// </summary>
        public List<long> AutoCADBlockIds { get; set; }

        /// <summary>
        /// If no internal boundaries are drawn, only the first element will be used
        /// </summary>
        public List<PlanaryPolygon> Polygons { get; set; }

        public double Area { get; set; }

        public PlanaryFilledRegion()
        {
            Polygons = new List<PlanaryPolygon>();
        }

        /// <summary>
        /// Polygons and their points are deep copied, but AutoCADBlockIds is shared by reference
        /// with the source and PlanaryId is not copied at all.
        /// </summary>
        public PlanaryFilledRegion(PlanaryFilledRegion toClone)
        {
            ElementId = toClone.ElementId;
            Area = toClone.Area;
            Polygons = new List<PlanaryPolygon>();
            foreach (var item in toClone.Polygons)
            {
                Polygons.Add(new PlanaryPolygon(item));
            }
            AutoCADBlockIds = toClone.AutoCADBlockIds;
        }

        /// <summary>
        /// Sums all points in every internal and external boundary in the Filled Region
        /// </summary>
        /// <returns></returns>
        public int TotalVertices()
        {
            // Counts outer and inner boundaries together; an empty Polygons list gives 0, and a
            // polygon with a null Points list throws.
            int vertices = 0;
            foreach (var boundary in Polygons)
            {
                vertices += boundary.Points.Count;
            }

            return vertices;
        }
    }

    /// <summary>
    /// Class on top of Revit Plugin to draw closed geometries
    /// Received from or sent to the Revit program when geometry updates are made
    /// </summary>
    public class PlanaryFilledRegionUpdateRequest
    {
        /// <summary>
        /// Planary regions that represents a closed geometry in the model. Includes buildings, parking, filled foundations
        /// </summary>
        public List<PlanaryFilledRegion> FilledRegions { get; set; }

        /// <summary>
        /// Planary lines that represents a group of points with their starting and end locations
        /// </summary>
        public List<PlanaryLine> Lines { get; set; }

        /// <summary>
        /// Implemented in v4.4
        /// Planary String representation of the user's selected area unit preference
        /// Valid values are m2 and ft2
        /// Was not included in the payload before v4.4
        /// </summary>
        public string AreaUnits { get; set; }

        /// <summary>
        /// Implemented in v4.4
        /// Planary String representation of the user's selected lenth units preference
        /// Valid values are m and ft
        /// Was not included in the payload before v4.4
        /// </summary>
        public string LengthUnits { get; set; }

        /// <summary>
        /// In v.41, represents the markers in 3d.
        /// </summary>
        public PlanaryPoint ExternalAppMarkerLocation { get; set; }
    }

    /// <summary>
    /// Planary graph for line drawings such as property lines, setbacks and other setback that are not closed geometries
    /// </summary>
    public class PlanaryLine
    {
        /// <summary>
        /// Not used, the reference is made by the index of the line in the collection
        /// </summary>
        public string PlanaryId { get; set; }

        /// <summary>
        /// Block identifiers in AutoCAD hosts.
        /// </summary>
        public List<long> AutoCADBlockIds { get; set; }

        /// <summary>
        /// Element identifier in the host model.
        /// </summary>
        public long ElementId { get; set; }

        public PlanaryPoint StartPoint { get; set; }

        public PlanaryPoint EndPoint { get; set; }

        public PlanaryLine()
        {

        }

        /// <summary>
        /// Only ElementId and the two points are copied; PlanaryId and AutoCADBlockIds are left
        /// null. A null StartPoint or EndPoint throws.
        /// </summary>
        public PlanaryLine(PlanaryLine toClone)
        {
            this.ElementId = toClone.ElementId;
            this.StartPoint = new PlanaryPoint(toClone.StartPoint);
            this.EndPoint = new PlanaryPoint(toClone.EndPoint);
        }
    }

    /// <summary>
    /// Point in a 2d or 3d derection relative to it's origin
    /// </summary>
    public class PlanaryPoint
    {
        public double X { get; set; }

        public double Y { get; set; }
        /// <summary>
        /// Needed for deserialisation; coordinates start at zero.
        /// </summary>
        public PlanaryPoint()
        {

        }

        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        public PlanaryPoint(double X, double Y)
        {
            this.X = X;
            this.Y = Y;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="point"></param>
        public PlanaryPoint(PlanaryPoint point)
        {
            this.X = point.X;
            this.Y = point.Y;
        }

        /// <summary>
        /// Planary point hash code based on its x and y coords
        /// </summary>
        /// <returns>x^3+y^5</returns>
        public override int GetHashCode()
        {
            // Points equal under Equals produce the same hash, but large coordinates overflow the
            // int cast and many distinct points collide, e.g. (1,0) and (0,1) both give 1.
            return (int)(Math.Pow(this.X, 3) + Math.Pow(this.Y, 5));
        }

        /// <summary>
        /// Compares two points based on their coordinates
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Subclasses of PlanaryPoint also pass this check.
            if (obj == null || !(obj is PlanaryPoint))
            {
                return false;
            }

            PlanaryPoint other = (PlanaryPoint)obj;
            // Exact floating-point comparison with no tolerance, so points that differ by rounding
            // are not equal.
            if (this.X == other.X && this.Y == other.Y)
            {
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            // Uses the current culture, so decimal separators follow the machine settings.
            return string.Format("({0},{1})", X, Y);
        }
    }

    /// <summary>
    /// Planary closed multisegment poygon on the XY coordinates
    /// </summary>
    public class PlanaryPolygon
    {
        /// <summary>
        /// 2D points representing a closed area
        /// </summary>
        public List<PlanaryPoint> Points { get; set; }

        /// <summary>
        /// Starts with an empty point list so points can be added without a null check.
        /// </summary>
        public PlanaryPolygon()
        {
            Points = new List<PlanaryPoint>();
        }

        public PlanaryPolygon(PlanaryPolygon toClone)
        {
            // Every point is copied, so changing the clone never changes the source polygon.
            Points = new List<PlanaryPoint>();
            foreach (var item in toClone.Points)
            {
                Points.Add(new PlanaryPoint(item));
            }
        }
    }

    /// <summary>
    /// Asks the host to copy the listed elements into the tab given by NewPlanaryTabId.
    /// </summary>
    public class RevitDuplicateFilledRegionsRequest
    {
        public string NewPlanaryTabId { get; set; }
        public List<long> IdsToCopy { get; set; }

        public RevitDuplicateFilledRegionsRequest()
        {
            IdsToCopy = new List<long>();
        }

    }

    /// <summary>
    /// Old to new identifier pairs for each copied element.
    /// </summary>
    public class RevitDuplicateFilledRegionsResponse
    {
        public List<RevitDuplicateIdPair> ReplacedIds { get; set; }

        public RevitDuplicateFilledRegionsResponse()
        {
            ReplacedIds = new List<RevitDuplicateIdPair>();
        }
    }

    /// <summary>
    /// Links one copied element to its new host identifier and new Planary identifier.
    /// </summary>
    public class RevitDuplicateIdPair
    {
        public long OldId { get; set; }
        public long NewId { get; set; }
        public string NewPlanaryId { get; set; }

        public RevitDuplicateIdPair(long oldId, long newId, string newPlanaryId)
        {
            OldId = oldId;
            NewId = newId;
            NewPlanaryId = newPlanaryId;
        }
    }
}
