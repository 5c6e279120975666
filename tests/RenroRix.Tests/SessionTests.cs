using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PlanaryAutoCAD;
using RenroRix.PlanaryAutoCAD;
using RenroRix.PlanaryAutoCAD.Common.Licensing;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.Common;
using StringDecoding;
using Xunit;
using static RenroRix.Tests.PlanaryStandIn;

namespace RenroRix.Tests
{
    public class SessionTests
    {
        [Fact]
        public void LoadingThePluginRegistersTheLicenceValidatorOfItsAssembly()
        {
            // Trace listeners are process-wide, so this one is attached only around the calls
            // under test and removed before asserting. Flush makes sure buffered output has
            // reached the StringWriter before it is read.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);

            new ApplicationMain().Initialize();
            LicenseValidator.LogUnload();

            Trace.Flush();
            Trace.Listeners.Remove(listener);
            Assert.Contains("unloaded", log.ToString());
        }

        [Fact]
        public void PlanaryIsStartedAndReceivesTheConfigurationOnLoad()
        {
            var host = new Host(UnitsValue.Feet);
            // The marker block sits at (5, 7, 0) in a feet drawing, so the configuration should
            // report the 2D point (5, 7) with length units "ft".
            host.Block("PlanaryLocationMarker", new Point3d(5, 7, 0), 0, new Circle(Point3d.Origin, Vector3d.ZAxis, 3.28));

            var configuration = Payload<SetExternalAppConfiguration>(host.Start());

            var version = typeof(PlanaryMyWorld).Assembly.GetName().Version;
            Assert.Equal(ExternalAppType.AutoCAD, configuration.ExternalAppType);
            Assert.Equal(string.Format(StringTable.PlanaryVersionFormat(), version.Major, version.Minor, version.Build), configuration.PlanaryVersion);
            // Comparing tuples checks the three licence fields in one assertion.
            Assert.Equal(("subscription", "computer", false), (configuration.SubscriptionId, configuration.ComputerName, configuration.LicenseKeyInvalid));
            Assert.Equal("ft", configuration.ExternalAppMarkerLengthUnits);
            Assert.Equal(new PlanaryPoint(5, 7), configuration.ExternalAppMarkerLocation);
        }

        [Fact]
        public void PlanaryClosingEndsTheSessionQuietlyAndANewSessionOpens()
        {
            var host = new Host();
            long site = host.Add(Host.Polygon((0, 0, 0), (10, 0, 0), (10, 10, 0)));
            // Scripts the first session to pick the polygon as the site and then unload.
            var closing = host.Start(Message(ExternalMessageType.OnPickComponent, Picks.Of(Picks.Action(PickComponentType.Site, "site", site))), Message(ExternalMessageType.PlanaryOnUnLoad));
            var first = host.Planary;
            first.WaitFor(ExternalMessageType.RevitComponentsPicked);

            var configuration = Payload<SetExternalAppConfiguration>(host.Start());
            // Moves the third vertex after the first session has ended. The second session never
            // picked a site, so its filled-region update is empty, and the first instance still
            // holds only its two earlier messages.
            host.Edit<Polyline>(site, p => p.SetPointAt(2, new Point2d(20, 10)));
            host.Document.RunCommand("MOVE", () => { });
            host.Document.CloseAndDiscard();
            host.Planary.WaitFor(ExternalMessageType.RevitClosePlanary);

            Assert.Null(configuration.ExternalAppMarkerLocation);
            Assert.Empty(Payload<PlanaryFilledRegionUpdateRequest>(host.Planary.WaitFor(ExternalMessageType.RevitFilledRegionsModified)).FilledRegions);
            Assert.Equal(2, first.Received().Count);
        }

        [Fact]
        public void ClosingTheDocumentClosesPlanary()
        {
            var host = new Host();
            host.Start();

            host.Document.CloseAndDiscard();

            Assert.Null(host.Planary.WaitFor(ExternalMessageType.RevitClosePlanary).Payload);
        }
    }
}
