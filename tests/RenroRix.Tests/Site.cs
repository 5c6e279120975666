/*
 * Builds a fixed millimeter drawing in its own Host and keeps each entity's handle, so pick tests
 * can name entities by handle. Pick starts a new session scripted to send one pick message and
 * returns the components the plugin reports back.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.Common;
using static RenroRix.Tests.Picks;
using static RenroRix.Tests.PlanaryStandIn;

namespace RenroRix.Tests
{
    /// <summary>
    /// A drawing in millimeters: a closed polyline with a half-circle segment, a circle, a
    /// hatch with a hole of lines and an arc, a line, and a block turned by 90 degrees holding
    /// a square polyline and a line.
    /// </summary>
    public sealed class Site
    {
        public readonly Host Host = new Host(UnitsValue.Millimeters);
        /// <summary>
        /// Handles of the added entities. Parcel is the handle Host.Block returns, while Inner and
        /// InnerLine belong to the entities inside that block.
        /// </summary>
        public readonly long Polyline, Circle, Hatch, Line, Parcel, Inner, InnerLine;

        public Site()
        {
            Polyline = Host.Add(Host.Polygon((0, 0, 0), (10000, 0, 1), (10000, 10000, 0), (0, 10000, 0)));
            Circle = Host.Add(new Circle(new Point3d(30000, 5000, 0), Vector3d.ZAxis, 5000));
            var hatch = new Hatch();
            hatch.AppendLoop(new HatchLoop(new BulgeVertexCollection { new BulgeVertex(new Point2d(40000, 0), 0), new BulgeVertex(new Point2d(50000, 0), 0), new BulgeVertex(new Point2d(50000, 10000), 0), new BulgeVertex(new Point2d(40000, 10000), 0) }));
            // The hole runs from (44000, 4000) to (46000, 4000). The arc about (46000, 5000), from
            // −π/2 to π/2, then bulges out to x = 47000 and ends at (46000, 6000), after which the
            // loop goes back to (44000, 6000) and down to the start.
            hatch.AppendLoop(new HatchLoop(new Curve2dCollection
            {
                new LineSegment2d(new Point2d(44000, 4000), new Point2d(46000, 4000)),
                new CircularArc2d(new Point2d(46000, 5000), 1000, -Math.PI / 2, Math.PI / 2),
                new LineSegment2d(new Point2d(46000, 6000), new Point2d(44000, 6000)),
                new LineSegment2d(new Point2d(44000, 6000), new Point2d(44000, 4000)),
            }));
            Hatch = Host.Add(hatch);
            Line = Host.Add(new Line(new Point3d(0, -5000, 0), new Point3d(50000, -5000, 0)));
            var inner = Host.Polygon((0, 0, 0), (10000, 0, 0), (10000, 10000, 0), (0, 10000, 0));
            var innerLine = new Line(Point3d.Origin, new Point3d(10000, 0, 0));
            // Turned by π/2 about the insertion point, a block point (x, y) lands at (100000 − y,
            // x), so the inner corner (10000, 10000) lands at (90000, 10000).
            Parcel = Host.Block("Parcel", new Point3d(100000, 0, 0), Math.PI / 2, inner, innerLine);
            // Read after Host.Block, so these are the handles the entities hold once placed in the
            // block.
            Inner = inner.Handle.Value;
            InnerLine = innerLine.Handle.Value;
        }

        public List<PlanaryPickedComponent> Pick(params PickComponentAction[] actions)
        {
            Host.Start(Message(ExternalMessageType.OnPickComponent, Of(actions)));
            return Payload<PlanaryAddComponentResponse>(Host.Planary.WaitFor(ExternalMessageType.RevitComponentsPicked)).PickedComponents;
        }
    }
}
