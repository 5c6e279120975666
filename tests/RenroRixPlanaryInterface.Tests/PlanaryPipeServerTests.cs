using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using H.Pipes;
using RenroRix.PlanaryInterface.Model;
using RenroRix.PlanaryInterface.Model.Common;
using RenroRix.PlanaryInterface.Model.GenerateExcel;
using RenroRix.PlanaryInterface.Model.GenerateMass;
using RenroRix.PlanaryInterface.Pipes;
using RenroRix.Tests;
using Xunit;
using static RenroRix.Tests.PlanaryStandIn;

namespace RenroRix.PlanaryInterface.Tests
{
    public class PlanaryPipeServerTests
    {
        /// <summary>
        /// One message of each incoming type, each with a small distinct payload so an assertion
        /// can tell which message reached which callback; no type repeats, which the count check in
        /// the first test relies on.
        /// </summary>
        private static readonly ExternalMessage[] EveryIncomingMessage =
        {
            Message(ExternalMessageType.PlanaryOnLoad),
            Message(ExternalMessageType.OnPickComponent, new PlanaryAddComponentRequest
            {
                PickActions = new List<PickComponentAction>
                {
                    new PickComponentAction { Type = PickComponentType.Land, PlanaryTabId = "tab", PlanaryComponentId = "c1", ElementId = 7, BlockIds = new List<long> { 3 } }
                }
            }),
            Message(ExternalMessageType.OnComponentDeleted, new PlanaryComponentDeleteRequest { PlanaryTabId = "tab", DeletedComponentPlanaryIds = new List<string> { "c1" } }),
            Message(ExternalMessageType.OnComponentSelected, new List<int> { 5, 6 }),
            Message(ExternalMessageType.GenerateMass, new GenerateMassingRequest { UserPreferredLengthUnits = "m", Buildings = new List<PlanaryNestedBuilding> { new PlanaryNestedBuilding { Name = "B1" } } }),
            Message(ExternalMessageType.GenerateLevels, new GenerateLevelsRequest { UserPreferredLengthUnits = "ft" }),
            Message(ExternalMessageType.GenerateExcel, new GenerateExcelRequest { ProjectName = "Project" }),
            Message(ExternalMessageType.PlanarySetMarker),
            Message(ExternalMessageType.PlanaryImport2DMarker, new PlanaryImport2DMapRequest { ImageWidthInFt = 200, RotationAngle = 30 }),
            Message(ExternalMessageType.DuplicateProjectWithGeometry, new RevitDuplicateFilledRegionsRequest { NewPlanaryTabId = "tab2", IdsToCopy = new List<long> { 4 } }),
            Message(ExternalMessageType.RequestSyncWithLinkedElement),
            Message(ExternalMessageType.CreateTopographyRequest, new GenerateTopographyRequest { LengthUnit = "m", DistanceResolution = 2, Elevations = new[] { new[] { 1.0, 2.0 }, new[] { 3.0, 4.0 } } }),
            Message(ExternalMessageType.PlanaryOnUnLoad),
        };

        /// <summary>
        /// Each callback stores its payload under its own message type, so a repeat of a type
        /// overwrites the earlier entry and the count equals the number of distinct types seen; the
        /// dictionary is concurrent so the test thread can poll it while callbacks write to it.
        /// </summary>
        private static ConcurrentDictionary<ExternalMessageType, object> Listen(PlanaryPipeServer server)
        {
            var calls = new ConcurrentDictionary<ExternalMessageType, object>();
            // Callbacks without a payload store true, which only marks that the call happened.
            server.PlanaryLoaded = () => calls[ExternalMessageType.PlanaryOnLoad] = true;
            server.ComponentPicked = x => calls[ExternalMessageType.OnPickComponent] = x;
            server.ComponentDeleted = x => calls[ExternalMessageType.OnComponentDeleted] = x;
            server.ComponentsSelected = x => calls[ExternalMessageType.OnComponentSelected] = x;
            server.MassingRequested = x => calls[ExternalMessageType.GenerateMass] = x;
            server.LevelsRequested = x => calls[ExternalMessageType.GenerateLevels] = x;
            server.ExcelRequested = x => calls[ExternalMessageType.GenerateExcel] = x;
            server.MarkerSetRequested = () => calls[ExternalMessageType.PlanarySetMarker] = true;
            server.Import2DMapRequested = x => calls[ExternalMessageType.PlanaryImport2DMarker] = x;
            server.DuplicateFilledRegionsRequested = x => calls[ExternalMessageType.DuplicateProjectWithGeometry] = x;
            server.SyncWithLinkedElementRequested = () => calls[ExternalMessageType.RequestSyncWithLinkedElement] = true;
            server.TopographyRequested = x => calls[ExternalMessageType.CreateTopographyRequest] = x;
            server.PlanaryUnloaded = () => calls[ExternalMessageType.PlanaryOnUnLoad] = true;
            return calls;
        }

        /// <summary>
        /// Returns the server only after the PlanaryOnLoad message has been handled, so the
        /// caller's sends and waits start from a loaded connection.
        /// </summary>
        private static PlanaryPipeServer Connected(out ConcurrentDictionary<ExternalMessageType, object> calls)
        {
            var server = new PlanaryPipeServer();
            calls = Listen(server);
            // C# forbids using an out parameter inside a lambda, so the wait captures this local
            // copy of the same dictionary.
            var loaded = calls;
            WaitFor(() => loaded.ContainsKey(ExternalMessageType.PlanaryOnLoad));
            return server;
        }

        [Fact]
        public void PlanaryIsStartedAndEachMessageTypeReachesItsCallbackWithItsPayload()
        {
            new PlanaryStandIn(EveryIncomingMessage);
            var server = Connected(out var calls);
            // Thirteen distinct types are sent, so reaching 13 entries means every callback fired
            // at least once.
            WaitFor(() => calls.Count == EveryIncomingMessage.Length);
            // Because shutdown comes before the asserts, a failing assert still leaves the server
            // stopped.
            server.Shutdown();

            var pick = ((PlanaryAddComponentRequest)calls[ExternalMessageType.OnPickComponent]).PickActions.Single();
            // One tuple compares all five pick fields; ElementId is read through Value, and 3L
            // matches the long block ids.
            Assert.Equal((PickComponentType.Land, "tab", "c1", 7, 3L), (pick.Type, pick.PlanaryTabId, pick.PlanaryComponentId, pick.ElementId.Value, pick.BlockIds.Single()));
            Assert.Equal("c1", ((PlanaryComponentDeleteRequest)calls[ExternalMessageType.OnComponentDeleted]).DeletedComponentPlanaryIds.Single());
            Assert.Equal(new List<int> { 5, 6 }, calls[ExternalMessageType.OnComponentSelected]);
            Assert.Equal("B1", ((GenerateMassingRequest)calls[ExternalMessageType.GenerateMass]).Buildings.Single().Name);
            Assert.Equal("ft", ((GenerateLevelsRequest)calls[ExternalMessageType.GenerateLevels]).UserPreferredLengthUnits);
            Assert.Equal("Project", ((GenerateExcelRequest)calls[ExternalMessageType.GenerateExcel]).ProjectName);
            Assert.Equal(30, ((PlanaryImport2DMapRequest)calls[ExternalMessageType.PlanaryImport2DMarker]).RotationAngle);
            Assert.Equal(4, ((RevitDuplicateFilledRegionsRequest)calls[ExternalMessageType.DuplicateProjectWithGeometry]).IdsToCopy.Single());
            // Elevations[1][1] is the last value of the 2 by 2 grid, 4.0, so the jagged array must
            // keep its row order.
            Assert.Equal(4.0, ((GenerateTopographyRequest)calls[ExternalMessageType.CreateTopographyRequest]).Elevations[1][1]);
        }

        [Fact]
        public void EachSendReachesPlanaryWithItsTypeAndPayload()
        {
            var planary = new PlanaryStandIn(Message(ExternalMessageType.PlanaryOnLoad));
            var server = Connected(out _);
            // The twelve sends below each use a distinct outgoing type, which the dictionary built
            // from the received list depends on.
            server.SendLicenseStatus(new ExternalAppLicenseStatus { LicenseKeyInvalid = true });
            server.SendExternalAppConfiguration(new SetExternalAppConfiguration { ExternalAppType = ExternalAppType.AutoCAD, ComputerName = "pc" });
            server.SendFilledRegionsDeleted(new List<string> { "gone" });
            server.SendFilledRegionsModified(new PlanaryFilledRegionUpdateRequest { LengthUnits = "ft" });
            server.SendComponentsPicked(new PlanaryAddComponentResponse { AreaUnits = "m2" });
            server.SendDuplicateProjectWithGeometryDone(new RevitDuplicateFilledRegionsResponse { ReplacedIds = { new RevitDuplicateIdPair(1, 2, "new") } });
            server.SendExportExcelDone();
            server.SendExportMassDone();
            server.SendExportLevelsDone();
            server.SendMarkerSet();
            server.SendClosePlanary();
            server.SendCreateTopographyDone();
            // All twelve must arrive before shutdown and the checks.
            WaitFor(() => planary.Received().Count == 12);
            server.Shutdown();

            // ToDictionary throws on a repeated type, so two sends sharing a type fail here.
            var received = planary.Received().ToDictionary(m => m.MessageType);
            // Payload reads a message's payload as the given type, so each check covers both the
            // type a send used and one field of its data.
            Assert.True(Payload<ExternalAppLicenseStatus>(received[ExternalMessageType.RevitLicenseStatus]).LicenseKeyInvalid);
            var configuration = Payload<SetExternalAppConfiguration>(received[ExternalMessageType.ToPlanarySetExternalAppConfiguration]);
            Assert.Equal((ExternalAppType.AutoCAD, "pc"), (configuration.ExternalAppType, configuration.ComputerName));
            Assert.Equal("gone", Payload<List<string>>(received[ExternalMessageType.RevitFilledRegionDeleted]).Single());
            Assert.Equal("ft", Payload<PlanaryFilledRegionUpdateRequest>(received[ExternalMessageType.RevitFilledRegionsModified]).LengthUnits);
            Assert.Equal("m2", Payload<PlanaryAddComponentResponse>(received[ExternalMessageType.RevitComponentsPicked]).AreaUnits);
            var pair = Payload<RevitDuplicateFilledRegionsResponse>(received[ExternalMessageType.RevitDuplicateProjectWithGeometryDone]).ReplacedIds.Single();
            Assert.Equal((1L, 2L, "new"), (pair.OldId, pair.NewId, pair.NewPlanaryId));
            // The six sends that take no argument must arrive with a null payload.
            foreach (var type in new[] { ExternalMessageType.RevitExportExcelDone, ExternalMessageType.RevitExportMassDone, ExternalMessageType.RevitExportLevelsDone, ExternalMessageType.RevitOnMarkerSet, ExternalMessageType.RevitClosePlanary, ExternalMessageType.RevitCreateTopographyDone })
            {
                Assert.Null(received[type].Payload);
            }
        }

        [Fact]
        public void ASecondClientIsTurnedAwayWhileTheFirstIsAttached()
        {
            var planary = new PlanaryStandIn(Message(ExternalMessageType.PlanaryOnLoad));
            var server = Connected(out _);
            // Reads the non-public Server property and its PipeName by reflection, so renaming
            // either one breaks this test.
            var pipe = typeof(PlanaryPipeServer).GetProperty("Server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            var second = new PipeClient<ExternalMessage>((string)pipe.GetType().GetProperty("PipeName").GetValue(pipe), Formatter);
            bool turnedAway = false;
            // Being disconnected counts as turned away.
            second.Disconnected += (o, e) => turnedAway = true;
            second.ConnectAsync(10000).Wait();
            WaitFor(() => turnedAway);

            // A later send must still reach the first client, showing the refused connection did
            // not replace it.
            server.SendMarkerSet();
            planary.WaitFor(ExternalMessageType.RevitOnMarkerSet);
            server.Shutdown();
        }

        [Fact]
        public void NoCallbackIsCalledAfterShutdown()
        {
            new PlanaryStandIn(Message(ExternalMessageType.PlanaryOnLoad));
            var server = Connected(out var calls);
            server.Shutdown();
            // Clears the entries left by connecting, such as the load flag, so only calls made
            // after shutdown can appear.
            calls.Clear();

            foreach (var message in EveryIncomingMessage)
            {
                // A round trip through Formatter gives HandleMessage a message shaped like one
                // read off the pipe, while the direct call keeps the closed pipe out of the test.
                server.HandleMessage(Formatter.Deserialize<ExternalMessage>(Formatter.Serialize(message)));
            }

            Assert.Empty(calls);
        }

        [Fact]
        public void AMissingPlanaryProgramFailsConstructionNamingItsPath()
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(PlanaryPipeServer).Assembly.CodeBase).LocalPath);
            // The program is looked up one directory above the assembly's folder, under the name
            // 쉥.
            string program = Path.Combine(Path.GetDirectoryName(folder), "쉥");
            File.Move(program, program + ".away");
            try
            {
                // Assert.Throws requires exactly Exception, not a subclass, and the message must
                // contain the full path that was looked up.
                var error = Assert.Throws<Exception>(() => new PlanaryPipeServer());
                Assert.Contains(program, error.Message);
            }
            finally
            {
                // Restored in finally, so later tests that need the program still find it when an
                // assertion fails.
                File.Move(program + ".away", program);
            }
        }
    }
}
