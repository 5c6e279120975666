/*
 * Checks what the plug-in sends back to Planary after entities it already follows are edited,
 * erased or cloned. Each test builds the same linked Site with Linked, changes the drawing through
 * Host.Edit or inside Document.RunCommand, and then waits on site.Host.Planary for a
 * RevitFilledRegionsModified or RevitFilledRegionDeleted message and reads its payload. Geometry
 * is compared through Points, which rounds coordinates, and Received lists the message types so a
 * test can prove that no other message was sent.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.Common;
using StringDecoding;
using Xunit;
using static RenroRix.Tests.Picks;
using static RenroRix.Tests.PlanaryStandIn;

namespace RenroRix.Tests
{
    public class EditTests
    {
        /// <summary>
        /// The site with a marker placed after its block reference, its polyline, hatch and line
        /// linked, and the square and line of its block.
        /// </summary>
        private static Site Linked()
        {
            var site = new Site();
            // The marker's insertion point, (1000, 2000), is what the update messages carry as
            // ExternalAppMarkerLocation in the tests below.
            site.Host.Block("PlanaryLocationMarker", new Point3d(1000, 2000, 0), 0, new Circle(Point3d.Origin, Vector3d.ZAxis, 1000));
            // The last two actions give site.Parcel after the entity, so those links follow the
            // block's square and line through that one insert; in drawing coordinates the square
            // lies between (90000, 0) and (100000, 10000).
            site.Pick(
                Action(PickComponentType.Site, "site", site.Polyline),
                Action(PickComponentType.Land, "land", site.Hatch),
                Action(PickComponentType.AngularPlane, "plane", site.Line),
                Action(PickComponentType.BuildingPart, "inner", site.Inner, site.Parcel),
                Action(PickComponentType.AngularPlane, "edge", site.InnerLine, site.Parcel));
            return site;
        }

        private static PlanaryFilledRegionUpdateRequest Modified(Site site, int count = 1)
        {
            // count chooses which RevitFilledRegionsModified message to read, 1 for the first, so
            // a test that makes two edits can read the result of each.
            return Payload<PlanaryFilledRegionUpdateRequest>(site.Host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionsModified, count));
        }

        private static (double, double)[] Points(PlanaryFilledRegionUpdateRequest update, string id)
        {
            // Single throws unless exactly one region has that id, and only the first polygon is
            // read; rounding to six decimals lets exact tuples match points that went through a
            // rotation.
            return update.FilledRegions.Single(r => r.PlanaryId == id).Polygons[0].Points.Select(p => (System.Math.Round(p.X, 6), System.Math.Round(p.Y, 6))).ToArray();
        }

        /// <summary>
        /// Drops the first two messages received, so the list holds only the messages the edits and
        /// commands caused.
        /// </summary>
        private static List<ExternalMessageType> Received(Site site) => site.Host.Planary.Received().Select(m => m.MessageType).Skip(2).ToList();

        [Fact]
        public void MovingAVertexOfALinkedPolylineSendsItsNewGeometryWithTheMarker()
        {
            var site = Linked();

            // Vertex 3 of the site polyline moves, so the new point must appear in the site
            // region's outline.
            site.Host.Edit<Polyline>(site.Polyline, p => p.SetPointAt(3, new Point2d(0, 20000)));

            var modified = Modified(site);
            Assert.Contains((0.0, 20000.0), Points(modified, "site"));
            Assert.Equal(new PlanaryPoint(1000, 2000), modified.ExternalAppMarkerLocation);
            // The update carries every linked region in link order, not only the edited one.
            Assert.Equal(new[] { "site", "land", "inner" }, modified.FilledRegions.Select(r => r.PlanaryId));
        }

        [Fact]
        public void TurningABlockReferenceSendsItsLinkedEntitiesUnderItsNewTransform()
        {
            var site = Linked();

            // Quarter turn about (100000, 0): the corner (100000, 10000) is at (0, 10000) relative
            // to the centre, turns to (-10000, 0), and so ends at (90000, 0), as do the inner
            // square's corner and the edge's end point.
            site.Host.Edit<BlockReference>(site.Parcel, r => r.TransformBy(Matrix3d.Rotation(System.Math.PI / 2, Vector3d.ZAxis, new Point3d(100000, 0, 0))));

            var modified = Modified(site);
            Assert.Equal(new[] { (100000.0, 0.0), (90000, 0), (90000, -10000), (100000, -10000) }, Points(modified, "inner"));
            var edge = modified.Lines.Single(l => l.PlanaryId == "edge");
            Assert.Equal((90000, 0), (System.Math.Round(edge.EndPoint.X, 6), System.Math.Round(edge.EndPoint.Y, 6)));
        }

        [Fact]
        public void MovingAnotherInsertOfTheBlockLeavesTheEntitiesLinkedThroughTheFirstInPlace()
        {
            var site = Linked();
            // A second insert of the same block record, which no link goes through.
            long other = site.Host.Add(new BlockReference(new Point3d(0, 50000, 0), site.Host.Get<BlockReference>(site.Parcel).BlockTableRecord));

            site.Host.Edit<BlockReference>(other, r => r.TransformBy(Matrix3d.Displacement(new Vector3d(1000, 0, 0))));

            // An update is still sent, but linked entities keep the Parcel insert's transform, so
            // the square and the edge end are where they started.
            var modified = Modified(site);
            Assert.Equal(new[] { (100000.0, 0.0), (100000, 10000), (90000, 10000), (90000, 0) }, Points(modified, "inner"));
            var edge = modified.Lines.Single(l => l.PlanaryId == "edge");
            Assert.Equal((100000, 10000), (System.Math.Round(edge.EndPoint.X, 6), System.Math.Round(edge.EndPoint.Y, 6)));
        }

        [Fact]
        public void ChangingALinkedHatchOrLineSendsItsNewGeometry()
        {
            var site = Linked();

            site.Host.Edit<Hatch>(site.Hatch, h => h.TransformBy(Matrix3d.Displacement(new Vector3d(1000, 0, 0))));
            site.Host.Edit<Line>(site.Line, l => l.EndPoint = new Point3d(60000, -5000, 0));

            // The hatch's first point was (40000, 0); the 1000 displacement moves it to (41000,
            // 0). Each of the two edits yields its own message.
            Assert.Equal((41000, 0), Points(Modified(site, 1), "land")[0]);
            Assert.Equal(60000, Modified(site, 2).Lines.Single(l => l.PlanaryId == "plane").EndPoint.X);
        }

        [Fact]
        public void ALinkedEntityThatIsErasedIsDroppedAndReportedDeleted()
        {
            var site = Linked();
            Host.Type();

            site.Host.Edit<Polyline>(site.Polyline, p => p.Erase());

            // The deleted message's payload is the list of Planary ids that were dropped.
            Assert.Equal("site", Payload<List<string>>(site.Host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionDeleted)).Single());
            Assert.Contains(StringTable.꽑(), Host.Printed.ToString());
        }

        [Fact]
        public void EditsOfUnlinkedEntitiesOrInTheBlockEditorSendNothing()
        {
            var site = Linked();
            long unlinked = site.Host.Add(Host.Polygon((0, 0, 0), (1, 0, 0), (1, 1, 0)));

            // The circle is not linked in this site, so editing it sends nothing, and neither does
            // editing the unlinked triangle.
            site.Host.Edit<Circle>(site.Circle, c => c.Radius = 1);
            site.Host.Edit<Polyline>(unlinked, p => p.SetPointAt(0, new Point2d(-1, 0)));
            // A static flag: it is cleared again before the line edit so that edit is reported,
            // and later tests start with it off.
            AcAeUtilities.BlockEditorOpen = true;
            site.Host.Edit<Polyline>(site.Polyline, p => p.SetPointAt(0, new Point2d(-1, 0)));
            AcAeUtilities.BlockEditorOpen = false;
            site.Host.Edit<Line>(site.Line, l => l.EndPoint = new Point3d(60000, -5000, 0));

            Assert.Equal(60000, Modified(site).Lines.Single(l => l.PlanaryId == "plane").EndPoint.X);
            // Only the line edit produced a message.
            Assert.Equal("RevitFilledRegionsModified", string.Join(" ", Received(site)));
        }

        [Fact]
        public void ErasingABlockReferenceDuringEraseReportsItsLinkedEntitiesDeleted()
        {
            var site = Linked();

            // Erasing the insert inside the erase command drops both links made through it, then a
            // rebuild lists what remains along with the marker.
            site.Host.Document.RunCommand(StringTable.CommandERASE(), () => site.Host.Get<BlockReference>(site.Parcel).Erase());

            Assert.Equal(new[] { "inner", "edge" }, Payload<List<string>>(site.Host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionDeleted)));
            var rebuilt = Modified(site);
            Assert.Equal(new[] { "site", "land" }, rebuilt.FilledRegions.Select(r => r.PlanaryId));
            Assert.Equal(new[] { "plane" }, rebuilt.Lines.Select(l => l.PlanaryId));
            Assert.Equal(new PlanaryPoint(1000, 2000), rebuilt.ExternalAppMarkerLocation);
        }

        [Fact]
        public void ErasingABlockReferenceOutsideEraseReportsNothing()
        {
            var site = Linked();

            // Erased outside any command, so the links through the insert stay and the next update
            // still lists inner.
            site.Host.Get<BlockReference>(site.Parcel).Erase();
            site.Host.Edit<Line>(site.Line, l => l.EndPoint = new Point3d(60000, -5000, 0));

            Assert.Contains("inner", Modified(site).FilledRegions.Select(r => r.PlanaryId));
            Assert.Equal("RevitFilledRegionsModified", string.Join(" ", Received(site)));
        }

        [Fact]
        public void AfterPurgeALinkedEntityIsFollowedToItsDeepClone()
        {
            var site = Linked();
            var mapping = new IdMapping();

            site.Host.Document.RunCommand(StringTable.CommandPURGE(), () =>
            {
                var original = site.Host.Get<Polyline>(site.Polyline);
                // The clone goes into the current space and the original is erased; the link must
                // move to the clone's handle instead of being reported deleted.
                site.Host.Database.DeepCloneObjects(new ObjectIdCollection { original.ObjectId }, site.Host.Database.CurrentSpaceId, mapping, false);
                original.Erase();
            });

            var modified = Modified(site);
            Assert.Equal(mapping.Single().Value.Handle.Value, modified.FilledRegions.Single(r => r.PlanaryId == "site").ElementId);
            // 43 is the point count of the site outline, so the clone is sent with the full
            // geometry.
            Assert.Equal(43, Points(modified, "site").Length);
            Assert.Equal("RevitFilledRegionsModified", string.Join(" ", Received(site)));
        }

        [Fact]
        public void AfterAnyCommandErasedLinkedEntitiesAreReportedBeforeTheRebuild()
        {
            var site = Linked();

            // Any command name counts: erasures inside it are reported in one deleted message,
            // before the rebuild.
            site.Host.Document.RunCommand("MOVE", () =>
            {
                site.Host.Get<Polyline>(site.Polyline).Erase();
                site.Host.Get<Line>(site.Line).Erase();
            });

            var rebuilt = Modified(site);
            Assert.Equal("RevitFilledRegionDeleted RevitFilledRegionsModified", string.Join(" ", Received(site)));
            // Index 2 is the first message after the two that Received skips.
            Assert.Equal(new[] { "site", "plane" }, Payload<List<string>>(site.Host.Planary.Received()[2]));
            Assert.Equal(new[] { "land", "inner" }, rebuilt.FilledRegions.Select(r => r.PlanaryId));
        }
    }
}
