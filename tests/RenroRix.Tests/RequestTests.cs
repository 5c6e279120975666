/*
 * Drives the plug-in end to end through the Host harness. Each test queues the user's typed
 * answers and dialog buttons with the static Host.Type and Host.Press, then sends Planary requests
 * through Site.Pick or host.Start. It then waits on host.Planary for reply message types and reads
 * their payloads, or reads the drawing back through host.Get. Where no reply marks the end, it
 * polls the drawing with WaitFor. Coordinates are rounded to six decimals because they pass
 * through transforms and trigonometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ClosedXML.Excel;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.Common;
using Xunit;
using static RenroRix.Tests.Picks;
using static RenroRix.Tests.PlanaryStandIn;

namespace RenroRix.Tests
{
    public class RequestTests
    {
        /// <summary>
        /// Handles are typed as plain uppercase hex, the way a user would enter them; 255 becomes
        /// "FF".
        /// </summary>
        private static string Hex(long handle) => handle.ToString("X");

        private static (double, double)[] Rounded(PlanaryPolygon polygon) => polygon.Points.Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))).ToArray();

        [Fact]
        public void AddingByHandleLinksEachTypeAndSendsItsGeometry()
        {
            var site = new Site();

            var picked = site.Pick(
                Action(PickComponentType.Site, "site", site.Polyline),
                Action(PickComponentType.BuildingPart, "part", site.Circle),
                Action(PickComponentType.Land, "land", site.Hatch),
                Action(PickComponentType.AngularPlane, "plane", site.Line),
                Action(PickComponentType.BuildingPart, "inner", site.Inner, site.Parcel),
                Action(PickComponentType.Site, "unknown", 99999));

            // Results keep the order of the actions, and an unknown handle gives a component with
            // no element id.
            Assert.Equal(new long?[] { site.Polyline, site.Circle, site.Hatch, site.Line, site.Inner, null }, picked.Select(c => c.ElementId));
            var outline = picked[0].FilledRegion.Polygons.Single().Points;
            // Points 2 to 40 are the polyline's arc, about centre (10000, 5000).
            var arc = outline.Skip(2).Take(39).Select(p => Math.Atan2(p.Y - 5000, p.X - 10000)).ToList();
            Assert.Equal(43, outline.Count);
            Assert.All(outline.Skip(2).Take(39), p => Assert.Equal(5000, Math.Sqrt((p.X - 10000) * (p.X - 10000) + (p.Y - 5000) * (p.Y - 5000)), 6));
            // Each arc point lies 400 further along the arc, an angle step of 400 / 5000 = 0.08
            // rad from -π/2, so the first arc point is at -π/2 + 0.08.
            Assert.All(arc.Select((angle, i) => angle - (-Math.PI / 2 + 400.0 * (i + 1) / 5000)), step => Assert.Equal(0, step, 9));
            var circle = picked[1].FilledRegion.Polygons.Single().Points;
            Assert.Equal(40, circle.Count);
            // The circle becomes 40 points, starting at angle 0 on radius 5000 around (30000,
            // 5000), then stepping by 2π/40 = π/20.
            Assert.Equal(new PlanaryPoint(35000, 5000), circle[0]);
            Assert.Equal(30000 + 5000 * Math.Cos(Math.PI / 20), circle[1].X, 6);
            var loops = picked[2].FilledRegion.Polygons;
            Assert.Equal(new[] { (40000.0, 0.0), (50000, 0), (50000, 10000), (40000, 10000) }, Rounded(loops[0]));
            // The hole is a 2000 by 2000 square with a half-circle bulge of radius 1000; its
            // polygon keeps only the bulge's tip, (47000, 5000).
            Assert.Equal(new[] { (44000.0, 4000.0), (46000, 4000), (47000, 5000), (46000, 6000), (44000, 6000) }, Rounded(loops[1]));
            // The area uses the true arc: 100e6 for the outer square, minus 4e6 for the square
            // hole, minus π·1e6/2 for the bulge.
            Assert.Equal(100e6 - 4e6 - Math.PI * 1e6 / 2, picked[2].FilledRegion.Area, 3);
            Assert.Equal((new PlanaryPoint(0, -5000), new PlanaryPoint(50000, -5000)), (picked[3].Line.StartPoint, picked[3].Line.EndPoint));
            Assert.Equal(new[] { (100000.0, 0.0), (100000, 10000), (90000, 10000), (90000, 0) }, Rounded(picked[4].FilledRegion.Polygons.Single()));
            // An entity picked through an insert records that insert's handle.
            Assert.Equal(new long[] { site.Parcel }, picked[4].FilledRegion.AutoCADBlockIds);
            Assert.Null(picked[5].FilledRegion);
            Assert.Null(picked[5].Line);
        }

        [Fact]
        public void AddingByHandleInsideNestedBlocksAppliesTheInnerBlockFirst()
        {
            var site = new Site();
            var parcel = new BlockReference(new Point3d(1000, 0, 0), site.Host.Get<BlockReference>(site.Parcel).BlockTableRecord);
            long campus = site.Host.Block("Campus", Point3d.Origin, Math.PI / 2, parcel);

            // Handles run from the entity outward: its insert inside Campus, then Campus itself.
            var picked = site.Pick(Action(PickComponentType.BuildingPart, "nested", site.Inner, parcel.Handle.Value, campus)).Single();

            // The inner insert is applied first: a block corner at the origin is shifted by the
            // inner insert to (1000, 0), then turned a quarter turn by Campus to (0, 1000).
            Assert.Equal(new[] { (0.0, 1000.0), (0, 11000), (-10000, 11000), (-10000, 1000) }, Rounded(picked.FilledRegion.Polygons.Single()));
        }

        [Fact]
        public void AddingByPickingTakesTheUsersEntityAndAnEmptyAnswerCancels()
        {
            var site = new Site();
            // One answer is the entity followed by its insert; the empty second answer cancels the
            // second pick.
            Host.Type(Hex(site.InnerLine) + " " + Hex(site.Parcel), "");

            var picked = site.Pick(Action(PickComponentType.AngularPlane, "plane"), Action(PickComponentType.Land, "none"));

            Assert.Equal(site.InnerLine, picked[0].ElementId);
            Assert.Equal((100000, 0, 100000, 10000), (Math.Round(picked[0].Line.StartPoint.X, 6), Math.Round(picked[0].Line.StartPoint.Y, 6), Math.Round(picked[0].Line.EndPoint.X, 6), Math.Round(picked[0].Line.EndPoint.Y, 6)));
            Assert.Equal(new long[] { site.Parcel }, picked[0].Line.AutoCADBlockIds);
            // A cancelled pick still returns a component, with no element id and no region.
            Assert.Null(picked[1].ElementId);
            Assert.Null(picked[1].FilledRegion);
        }

        [Fact]
        public void PickingAsksAgainForAWrongTypeAndRefusesWhatTheTabAlreadyLinks()
        {
            var site = new Site();
            // Six answers for three picks: the circle is refused for a line, the polyline is taken
            // for a, then the line is refused as a wrong type and the polyline as already linked
            // in the tab, and the hatch is taken for b.
            Host.Type(Hex(site.Circle), Hex(site.Line), Hex(site.Polyline), Hex(site.Line), Hex(site.Polyline), Hex(site.Hatch));

            var picked = site.Pick(Action(PickComponentType.AngularPlane, "plane"), Action(PickComponentType.Site, "a"), Action(PickComponentType.Site, "b"));

            Assert.Equal(new long?[] { site.Line, site.Polyline, site.Hatch }, picked.Select(c => c.ElementId));
            // The hatch's outer loop and its hole.
            Assert.Equal(2, picked[2].FilledRegion.Polygons.Count);
            string printed = Host.Printed.ToString();
            Assert.Contains("EntityPickLinePointWrongAgain", printed);
            Assert.Contains("EntityPickReplaceFilledRegionPointWrongAgain", printed);
            Assert.Contains("EntityPickReplaceFilledRegionPointWrongAnother", printed);
        }

        [Fact]
        public void APickedEntityOfAnExternalReferenceIsCopiedIntoModelSpace()
        {
            var site = new Site();
            // A separate database that acts as the external reference's drawing; its entities are
            // added to its own current space.
            var xref = new Database();
            long square = site.Host.Add(xref.CurrentSpaceId, Host.Polygon((0, 0, 0), (1000, 0, 0), (1000, 1000, 0), (0, 1000, 0)));
            long well = site.Host.Add(xref.CurrentSpaceId, new Circle(new Point3d(500, 500, 0), Vector3d.ZAxis, 100));
            long reference = site.Host.Block("Survey", new Point3d(20000, 0, 0), 0);
            site.Host.Get<BlockTableRecord>(site.Host.Get<BlockReference>(reference).BlockTableRecord.Handle.Value).XrefDatabase = xref;
            // Each answer names the entity inside the reference, then the reference's insert.
            Host.Type(Hex(square) + " " + Hex(reference), Hex(well) + " " + Hex(reference));

            var picked = site.Pick(Action(PickComponentType.Land, "survey"), Action(PickComponentType.BuildingPart, "well"));

            var copy = picked[0];
            // The link goes to a new copy, moved by the insert's (20000, 0) offset.
            Assert.NotEqual(square, copy.ElementId);
            Assert.Equal(new[] { (20000.0, 0.0), (21000, 0), (21000, 1000), (20000, 1000) }, Rounded(copy.FilledRegion.Polygons.Single()));
            Assert.Equal(copy.FilledRegion.Polygons.Single().Points.Count, site.Host.Get<Polyline>(copy.ElementId.Value).NumberOfVertices);
            // The well's centre (500, 500) is shifted by the same insert offset.
            Assert.Equal(new Point3d(20500, 500, 0), site.Host.Get<Circle>(picked[1].ElementId.Value).Center);
        }

        [Fact]
        public void APolylineOfMoreThan500VerticesIsTakenOnlyAfterTheUsersYes()
        {
            var site = new Site();
            // 501 vertices, one more than the limit.
            long big = site.Host.Add(Host.Polygon(Enumerable.Range(0, 501).Select(i => (Math.Cos(i * Math.PI / 250.5) * 1000, Math.Sin(i * Math.PI / 250.5) * 1000, 0.0)).ToArray()));
            Host.Type(Hex(big), Hex(big));
            // The first dialog is declined, so picking asks again and the second answer is
            // accepted.
            Host.Press("No");
            Host.Press("Yes");

            var picked = site.Pick(Action(PickComponentType.Site, "big")).Single();

            Assert.Equal(big, picked.ElementId);
            // Both buttons were used, so the question was asked once for each answer.
            Assert.Equal(0, Host.Unpressed);
        }
    
        [Fact]
        public void SelectingMakesTheHandlesTheImpliedSelectionAndAnUnknownHandleClearsIt()
        {
            var site = new Site();
            var editor = site.Host.Document.Editor;

            // Handles go over the pipe as ints.
            site.Host.Start(Message(ExternalMessageType.OnComponentSelected, new List<int> { (int)site.Polyline, (int)site.Circle }));
            WaitFor(() => editor.ImpliedSelection.Length == 2);
            var selected = editor.ImpliedSelection.Select(id => id.Handle.Value).ToList();
            site.Host.Start(Message(ExternalMessageType.OnComponentSelected, new List<int> { (int)site.Polyline, 99999 }));
            // One unknown handle clears the whole selection, not just that handle.
            WaitFor(() => editor.ImpliedSelection.Length == 0);

            Assert.Equal(new[] { site.Polyline, site.Circle }, selected);
        }

        [Fact]
        public void DeletedComponentsOfTheTabAreNoLongerFollowed()
        {
            var site = new Site();
            site.Host.Start(
                Message(ExternalMessageType.OnPickComponent, Of(Action(PickComponentType.Site, "site", site.Polyline), Action(PickComponentType.Land, "land", site.Hatch), Action(PickComponentType.AngularPlane, "plane", site.Line))),
                Message(ExternalMessageType.OnComponentDeleted, new PlanaryComponentDeleteRequest { PlanaryTabId = "Site-tab", DeletedComponentPlanaryIds = new List<string> { "site", "land" } }),
                Message(ExternalMessageType.RequestSyncWithLinkedElement));
            var synced = Payload<PlanaryFilledRegionUpdateRequest>(site.Host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionsModified));

            // Moving the polyline sends nothing now; only the line edit sends the second update.
            site.Host.Edit<Polyline>(site.Polyline, p => p.SetPointAt(3, new Point2d(0, 20000)));
            site.Host.Edit<Line>(site.Line, l => l.EndPoint = new Point3d(60000, -5000, 0));
            var edited = Payload<PlanaryFilledRegionUpdateRequest>(site.Host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionsModified, 2));

            Assert.Equal("land", synced.FilledRegions.Single().PlanaryId);
            Assert.Equal(60000, edited.Lines.Single().EndPoint.X);
            // Two updates in all: the sync and the line edit.
            Assert.Equal(2, site.Host.Planary.Received().Count(m => m.MessageType == ExternalMessageType.RevitFilledRegionsModified));
        }

        [Fact]
        public void SyncSendsEveryLinkedRegionAndLineWithTheUnits()
        {
            var site = new Site();
            site.Host.Start(
                Message(ExternalMessageType.OnPickComponent, Of(Action(PickComponentType.Site, "site", site.Polyline), Action(PickComponentType.BuildingPart, "part", site.Circle), Action(PickComponentType.AngularPlane, "plane", site.Line))),
                Message(ExternalMessageType.RequestSyncWithLinkedElement));

            var synced = Payload<PlanaryFilledRegionUpdateRequest>(site.Host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionsModified));

            // Regions and lines travel in separate lists.
            Assert.Equal(new[] { "site", "part" }, synced.FilledRegions.Select(r => r.PlanaryId));
            Assert.Equal(40, synced.FilledRegions[1].Polygons.Single().Points.Count);
            Assert.Equal("plane", synced.Lines.Single().PlanaryId);
            // The unit strings are what StringTable returns for millimetres.
            Assert.Equal(("LengthUnitMillimeter", "AreaUnitMillimeter"), (synced.LengthUnits, synced.AreaUnits));
            // No marker block exists, so no location is sent.
            Assert.Null(synced.ExternalAppMarkerLocation);
        }

        [Fact]
        public void PlacingTheMarkerCreatesItAtThePickedPointThenMovesIt()
        {
            var site = new Site();
            Host.Type("5000,7000", "8000,9000");

            site.Host.Start(Message(ExternalMessageType.PlanarySetMarker), Message(ExternalMessageType.PlanarySetMarker));
            var moved = Payload<PlanaryFilledRegionUpdateRequest>(site.Host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionsModified, 2));

            // Each placement answers RevitOnMarkerSet and then sends an update.
            var received = site.Host.Planary.Received().Select(m => m.MessageType).Skip(1);
            Assert.Equal("RevitOnMarkerSet RevitFilledRegionsModified RevitOnMarkerSet RevitFilledRegionsModified", string.Join(" ", received));
            // Index 2 is the first update, sent after the first placement.
            Assert.Equal(new PlanaryPoint(5000, 7000), Payload<PlanaryFilledRegionUpdateRequest>(site.Host.Planary.Received()[2]).ExternalAppMarkerLocation);
            Assert.Equal(new PlanaryPoint(8000, 9000), moved.ExternalAppMarkerLocation);
            // Exactly one marker insert remains: the second placement moved it instead of adding
            // another.
            var markers = site.Host.Get<BlockTableRecord>(site.Host.Database.CurrentSpaceId.Handle.Value).Select(id => site.Host.Get<DBObject>(id.Handle.Value)).OfType<BlockReference>().Where(r => r.Name == "PlanaryLocationMarker");
            var marker = site.Host.Get<BlockTableRecord>(markers.Single().BlockTableRecord.Handle.Value).Select(id => site.Host.Get<Entity>(id.Handle.Value)).ToList();
            Assert.Equal(1000, marker.OfType<Circle>().Single().Radius);
            // The marker block is a circle of radius 1000 and a cross of two 2000-long polylines
            // through its origin.
            Assert.Equal(new[] { (-1000.0, 0.0, 1000.0, 0.0), (0, -1000, 0, 1000) }, marker.OfType<Polyline>().Select(p => (p.GetPoint3dAt(0).X, p.GetPoint3dAt(0).Y, p.GetPoint3dAt(1).X, p.GetPoint3dAt(1).Y)));
        }
    
        [Fact]
        public void TheMarkerIsPlacedInModelSpaceWhileAPaperLayoutIsCurrentInCentimeters()
        {
            var host = new Host(UnitsValue.Centimeters);
            // A paper layout is current while the marker is placed.
            host.Database.TileMode = false;
            Host.Type("5,7");

            host.Start(Message(ExternalMessageType.PlanarySetMarker));
            var placed = Payload<PlanaryFilledRegionUpdateRequest>(host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionsModified));

            // Switched back so that CurrentSpaceId, which ModelSpace reads, names model space.
            host.Database.TileMode = true;
            var marker = ModelSpace<BlockReference>(host).Single();
            Assert.Equal(new PlanaryPoint(5, 7), placed.ExternalAppMarkerLocation);
            // In centimetres the marker's circle has radius 100, one tenth of its radius in a
            // millimetre drawing.
            Assert.Equal(100, host.Get<BlockTableRecord>(marker.BlockTableRecord.Handle.Value).Select(id => host.Get<Entity>(id.Handle.Value)).OfType<Circle>().Single().Radius);
            Assert.Single(host.Planary.Received(), m => m.MessageType == ExternalMessageType.RevitOnMarkerSet);
        }

        [Fact]
        public void TheMarkerIsPlacedOnlyInTheWorldUcsAndPlanaryHearsBackEvenWhenItIsNot()
        {
            var site = new Site();
            site.Host.Document.Editor.CurrentUserCoordinateSystem = Matrix3d.Rotation(1, Vector3d.ZAxis, Point3d.Origin);
            Host.Type("5000,7000");
            // Dismisses the warning that the UCS is not the world one; the first request still
            // answers RevitOnMarkerSet.
            Host.Press("OK");
            site.Host.Start(Message(ExternalMessageType.PlanarySetMarker));
            site.Host.Planary.WaitFor(ExternalMessageType.RevitOnMarkerSet);
            site.Host.Document.Editor.CurrentUserCoordinateSystem = Matrix3d.Identity;
            // In the world UCS an empty point answer cancels, which also answers RevitOnMarkerSet.
            Host.Type("");
            site.Host.Start(Message(ExternalMessageType.PlanarySetMarker));
            site.Host.Planary.WaitFor(ExternalMessageType.RevitOnMarkerSet);

            Assert.False(site.Host.Get<BlockTable>(site.Host.Database.BlockTableId.Handle.Value).Has("PlanaryLocationMarker"));
            // Two messages in all, with no update, because no marker was made.
            Assert.Equal(2, site.Host.Planary.Received().Count);
        }

        private static List<T> ModelSpace<T>(Host host) where T : Entity
        {
            return host.Get<BlockTableRecord>(host.Database.CurrentSpaceId.Handle.Value).Select(id => host.Get<DBObject>(id.Handle.Value)).OfType<T>().ToList();
        }

        [Fact]
        public void ImportingTheMapSavesTheImageAndPlacesItUnderTheDrawingOnTheMarker()
        {
            var host = new Host();
            host.Block("PlanaryLocationMarker", new Point3d(100, 100, 0), 0, new Circle(Point3d.Origin, Vector3d.ZAxis, 1));
            string map = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // 90 degrees arrives as a rotation of -π/2 radians.
            var request = new PlanaryImport2DMapRequest { Base64Image = ExcelRequest.Png, ImageWidthInFt = 100 / 0.3048, ImageHeightInFt = 200, RotationAngle = 90 };
            // Both imports save to the same path; OK dismisses one message.
            Host.Press("Save", map);
            Host.Press("Save", map);
            Host.Press("OK");

            host.Start(Message(ExternalMessageType.PlanaryImport2DMarker, request), Message(ExternalMessageType.PlanaryImport2DMarker, request));
            // Both raster images remain in model space.
            WaitFor(() => ModelSpace<RasterImage>(host).Count == 2);

            var image = ModelSpace<RasterImage>(host)[1];
            var dictionary = host.Get<DBDictionary>(RasterImageDef.GetImageDictionary(host.Database).Handle.Value);
            Assert.Equal(Convert.FromBase64String(ExcelRequest.Png), File.ReadAllBytes(map));
            Assert.Equal(map, image.ImageDef.SourceFileName);
            // The image is registered in the dictionary under its file name without the extension.
            Assert.Equal(image.ImageDefId, dictionary.GetAt(Path.GetFileNameWithoutExtension(map)));
            // The second import erased the first image's definition.
            Assert.True(ModelSpace<RasterImage>(host)[0].ImageDef.IsErased);
            Assert.Equal(-Math.PI / 2, image.Rotation, 9);
            Assert.Equal((50, 150, 100, 100), (Math.Round(image.Orientation.Origin.X, 6), Math.Round(image.Orientation.Origin.Y, 6), Math.Round(image.Orientation.Xaxis.X, 6), Math.Round(image.Orientation.Yaxis.Y, 6)));
            var drawOrder = host.Get<DrawOrderTable>(host.Get<BlockTableRecord>(host.Database.CurrentSpaceId.Handle.Value).DrawOrderTableId.Handle.Value).GetFullDrawOrder();
            // The image comes first in draw order, so it lies under the drawing.
            Assert.Equal(image.ObjectId, drawOrder[0]);
        }

        [Fact]
        public void ImportingTheMapWithoutAMarkerTellsTheUserAndAddsNothing()
        {
            var host = new Host();
            string map = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            Host.Press("Save", map);
            Host.Press("OK");

            host.Start(Message(ExternalMessageType.PlanaryImport2DMarker, new PlanaryImport2DMapRequest { Base64Image = ExcelRequest.Png, ImageWidthInFt = 10, ImageHeightInFt = 10 }));
            WaitFor(() => Host.Unpressed == 0);

            // The file is written even though no image is placed.
            Assert.True(File.Exists(map));
            Assert.Empty(ModelSpace<RasterImage>(host));
            // No image dictionary is created without a marker.
            Assert.True(RasterImageDef.GetImageDictionary(host.Database).IsNull);
        }

        [Fact]
        public void TopographyIsAMeshOfTheGridCenteredAndTurnedOnTheMarkerAndLoweredByItsCenter()
        {
            var host = new Host();
            host.Block("PlanaryLocationMarker", new Point3d(100, 100, 0), 0, new Circle(Point3d.Origin, Vector3d.ZAxis, 1));
            var request = new GenerateTopographyRequest { LengthUnit = "ft", DistanceResolution = 10, RotationAngle = 90, Elevations = new[] { new[] { 0.0, 1, 2 }, new[] { 3.0, 4, 5 }, new[] { 6.0, 7, 8 } } };

            host.Start(Message(ExternalMessageType.CreateTopographyRequest, request));
            host.Planary.WaitFor(ExternalMessageType.RevitCreateTopographyDone);

            var mesh = ModelSpace<PolygonMesh>(host).Single();
            var vertices = mesh.Select(id => host.Get<PolygonMeshVertex>(id.Handle.Value).Position).Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6))).ToList();
            Assert.Equal((3, 3), (mesh.MSize, mesh.NSize));
            // Heights are in feet and are lowered by the centre value 4, at 0.3048 per foot:
            // height 0 gives (0 − 4)·0.3048 = −1.2192. Neighbouring points are 10·0.3048 = 3.048
            // apart.
            Assert.Equal((95.428, 104.572, -1.2192), vertices[0]);
            // Vertex 4 holds the centre height, 4 − 4 = 0.
            Assert.Equal((98.476, 101.524, 0), vertices[4]);
            // Height 1 gives (1 − 4)·0.3048 = −0.9144.
            Assert.Equal((98.476, 104.572, -0.9144), vertices[1]);
        }

        [Fact]
        public void TopographyOfMoreColumnsThanRowsTakesEveryRowAndIsCenteredOnTheMarker()
        {
            var host = new Host();
            host.Block("PlanaryLocationMarker", new Point3d(100, 100, 0), 0, new Circle(Point3d.Origin, Vector3d.ZAxis, 1));
            var request = new GenerateTopographyRequest { LengthUnit = "m", DistanceResolution = 1, Elevations = new[] { new[] { 0.0, 1, 2 }, new[] { 3.0, 4, 5 } } };

            host.Start(Message(ExternalMessageType.CreateTopographyRequest, request));
            host.Planary.WaitFor(ExternalMessageType.RevitCreateTopographyDone);

            var mesh = ModelSpace<PolygonMesh>(host).Single();
            var vertices = mesh.Select(id => host.Get<PolygonMeshVertex>(id.Handle.Value).Position).ToList();
            Assert.Equal((2, 3), (mesh.MSize, mesh.NSize));
            // The grid has two rows of three, and the centre value is 4, so height 0 lies at −4
            // and height 5 at 1.
            Assert.Equal(new Point3d(99, 98.5, -4), vertices[0]);
            Assert.Equal(new Point3d(100, 100.5, 1), vertices[5]);
        }

        [Fact]
        public void AFailedTopographyStillTellsPlanaryItIsDone()
        {
            var host = new Host();
            // Dismisses the error that the empty grid causes.
            Host.Press("OK");

            host.Start(Message(ExternalMessageType.CreateTopographyRequest, new GenerateTopographyRequest { LengthUnit = "m", DistanceResolution = 1, Elevations = new double[0][] }));
            host.Planary.WaitFor(ExternalMessageType.RevitCreateTopographyDone);

            // No mesh is made, but Done was still sent.
            Assert.Empty(ModelSpace<PolygonMesh>(host));
            Assert.Equal(0, Host.Unpressed);
        }

        [Fact]
        public void GenerateExcelWritesTheWorkbookWithTheDrawingsName()
        {
            var host = new Host();
            host.Start();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");

            // Generated straight through World, with no pipe message.
            host.World.GenerateExcel(ExcelRequest.Build(), file);

            using (var workbook = new XLWorkbook(file))
            {
                // B4 holds the drawing's file name.
                Assert.Equal("Test.dwg", workbook.Worksheet(1).Cell("B4").GetString());
                Assert.Equal("Project", workbook.Worksheet(1).Cell("B3").GetString());
            }
        }
    }
}
