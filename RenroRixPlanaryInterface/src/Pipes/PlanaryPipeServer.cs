/*
 * Launches a companion executable from the parent of the assembly's folder, passing it a
 * per-instance pipe name, then hosts a named-pipe server that exchanges ExternalMessage objects
 * encoded by PipeJsonFormatter. Incoming messages go from OnMessageReceived to HandleMessage,
 * which switches on the message type, deserialises the JsonElement payload and invokes the
 * matching public Action callback. Outgoing Send methods wrap a payload with a type and write it
 * to the one tracked Connection, and are dropped while no client is connected. Shutdown disposes
 * the pipe objects and clears every callback.
 */
namespace RenroRix.PlanaryInterface.Pipes
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Pipes;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text.Json;
    using System.Threading.Tasks;
    using a;
    using RenroRix.PlanaryInterface.Model;
    using RenroRix.PlanaryInterface.Model.Common;
    using RenroRix.PlanaryInterface.Model.GenerateExcel;
    using RenroRix.PlanaryInterface.Model.GenerateMass;
    using H.Pipes;
    using H.Pipes.Args;

    public class PlanaryPipeServer
    {
        /// <summary>
        /// Callbacks are optional; HandleMessage skips any left null, and Shutdown resets all
        /// thirteen to null.
        /// </summary>
        public System.Action<PlanaryAddComponentRequest> ComponentPicked { get; set; }
        public System.Action<PlanaryComponentDeleteRequest> ComponentDeleted { get; set; }
        public System.Action<System.Collections.Generic.List<int>> ComponentsSelected { get; set; }
        public System.Action PlanaryLoaded { get; set; }
        public System.Action MarkerSetRequested { get; set; }
        public System.Action PlanaryUnloaded { get; set; }
        public System.Action<GenerateTopographyRequest> TopographyRequested { get; set; }
        public System.Action<GenerateMassingRequest> MassingRequested { get; set; }
        public System.Action<GenerateLevelsRequest> LevelsRequested { get; set; }
        public System.Action<GenerateExcelRequest> ExcelRequested { get; set; }
        public System.Action<PlanaryImport2DMapRequest> Import2DMapRequested { get; set; }
        public System.Action<RevitDuplicateFilledRegionsRequest> DuplicateFilledRegionsRequested { get; set; }
        public System.Action SyncWithLinkedElementRequested { get; set; }
        /// <summary>
        /// The one client currently served: set by the first connection and cleared when it
        /// disconnects. While it is null, Send writes nothing.
        /// </summary>
        private PipeConnection<ExternalMessage> Connection { get; set; }
        /// <summary>
        /// Used only for its Options when turning payloads into request types, so they bind with
        /// the same camelCase, case-insensitive rules as the pipe encoding.
        /// </summary>
        private PipeJsonFormatter Formatter { get; }
        /// <summary>
        /// Captured from the constructing thread's SynchronizationContext;
        /// TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException when
        /// that thread has none, so the constructor needs such a context.
        /// </summary>
        private System.Threading.Tasks.TaskScheduler Scheduler { get; set; }
        private PipeServer<ExternalMessage> Server { get; set; }

        public PlanaryPipeServer()
        {
            var directory = new DirectoryInfo(this.GetAssemblyDirectory());

            // The executable is looked for one level above the folder holding this assembly.
            var path = Path.Combine(directory.Parent.FullName, k.쉥());

            // Checked before anything starts, so a missing file throws without launching a process
            // or opening a pipe.
            if (!File.Exists(path))
            {
                throw new Exception(k.숹() + path + k.쉳());
            }

            // A new Guid per instance gives each server its own pipe name, so two hosts running
            // side by side don't collide; the same name goes to the process and, with a prefix, to
            // the server.
            string pipeName = string.Format(k.쉌(), System.Guid.NewGuid());

            try
            {
                Process.Start(path, k.숸() + pipeName + k.슫());
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                throw new Exception(e.Message + k.슴() + path + k.쉳(), e);
            }

            string pipePath = k.쉦() + pipeName;
            this.Formatter = new PipeJsonFormatter();

            // The server gets its own PipeJsonFormatter rather than this.Formatter; both are built
            // with identical options, so wire encoding and payload binding agree.
            this.Server = new PipeServer<ExternalMessage>(pipePath, new PipeJsonFormatter());
            // Replaces the library's default stream so the pipe carries the access rule below; a
            // maxNumberOfServerInstances of 1 allows only one pipe instance at a time.
            this.Server.CreatePipeStreamFunc = name =>
            {
                var security = new PipeSecurity();
                var currentUser = WindowsIdentity.GetCurrent().User;
                // The only rule grants ReadWrite to the user running the host, who also starts
                // the companion process; other users on the machine can't connect.
                security.SetAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                return new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, 0, 0, security);
            };
            this.Server.ClientConnected += this.OnClientConnected;
            this.Server.ClientDisconnected += this.OnClientDisconnected;
            // Exceptions reported by the server go to an empty handler and have no further effect
            // here.
            this.Server.ExceptionOccurred += (o, e) => { };
            this.Server.MessageReceived += this.OnMessageReceived;
            this.Scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // The start task isn't awaited, so the constructor returns while the server is still
            // starting.
            this.Server.StartAsync();
        }

        /// <summary>
        /// CodeBase is a file URI, so its path is taken through UriBuilder and unescaped; for
        /// example %20 in the URI becomes a space again before the directory part is split off.
        /// </summary>
        private string GetAssemblyDirectory()
        {
            string executablePath = null;

            executablePath = Assembly.GetExecutingAssembly().CodeBase;

            UriBuilder uri = new UriBuilder(executablePath);
            string path = Uri.UnescapeDataString(uri.Path);
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Public, so a message can also be fed in directly. Message types with no case, such as
        /// the ones this class sends itself, fall through with no effect.
        /// </summary>
        public void HandleMessage(RenroRix.PlanaryInterface.Model.Common.ExternalMessage x)
        {
            // Payload is unboxed to JsonElement and then deserialised with Formatter.Options, so a
            // key such as "offsetHeight" binds to a property named OffsetHeight; if a
            // payload-bearing type arrives with a null Payload, the unboxing cast throws
            // NullReferenceException.
            System.Text.Json.JsonElement y;
            switch (x.MessageType)
            {
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.OnPickComponent:
                    y = (JsonElement)x.Payload;
                    var pickComponentRequest =
                        JsonSerializer.Deserialize<PlanaryAddComponentRequest>(y, this.Formatter.Options);
                    this.ComponentPicked?.Invoke(pickComponentRequest);
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.OnComponentDeleted:
                    y = (JsonElement)x.Payload;
                    var deleteComponentRequest =
                        JsonSerializer.Deserialize<PlanaryComponentDeleteRequest>(y, this.Formatter.Options);
                    this.ComponentDeleted?.Invoke(deleteComponentRequest);
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.OnComponentSelected:

                    // A payload such as [3, 7] yields a list holding 3 and 7.
                    y = (JsonElement)x.Payload;
                    var selectedComponentIds =
                        JsonSerializer.Deserialize<System.Collections.Generic.List<int>>(y, this.Formatter.Options);
                    this.ComponentsSelected?.Invoke(selectedComponentIds);
                    break;
                // This and the other signal-only cases ignore Payload entirely.
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.PlanaryOnLoad:
                    this.PlanaryLoaded?.Invoke();
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.GenerateMass:
                    y = (JsonElement)x.Payload;
                    var massRequest =
                        JsonSerializer.Deserialize<GenerateMassingRequest>(y, this.Formatter.Options);
                    this.MassingRequested?.Invoke(massRequest);
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.GenerateLevels:
                    y = (JsonElement)x.Payload;
                    var levelsRequest =
                        JsonSerializer.Deserialize<GenerateLevelsRequest>(y, this.Formatter.Options);
                    this.LevelsRequested?.Invoke(levelsRequest);
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.GenerateExcel:
                    y = (JsonElement)x.Payload;
                    var reportRequest =
                        JsonSerializer.Deserialize<GenerateExcelRequest>(y, this.Formatter.Options);
                    this.ExcelRequested?.Invoke(reportRequest);
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.PlanaryOnUnLoad:
                    this.PlanaryUnloaded?.Invoke();
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.PlanarySetMarker:
                    this.MarkerSetRequested?.Invoke();
                    break;
                // PlanaryImport2DMarker messages are routed to Import2DMapRequested.
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.PlanaryImport2DMarker:
                    y = (JsonElement)x.Payload;
                    var planaryImport2DMapRequest =
                        JsonSerializer.Deserialize<PlanaryImport2DMapRequest>(y, this.Formatter.Options);
                    this.Import2DMapRequested?.Invoke(planaryImport2DMapRequest);
                    break;
                // DuplicateProjectWithGeometry messages surface through
                // DuplicateFilledRegionsRequested, carrying a RevitDuplicateFilledRegionsRequest.
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType
                        .DuplicateProjectWithGeometry:
                    y = (JsonElement)x.Payload;
                    var duplicateFilledRegionsRequest =
                        JsonSerializer.Deserialize<RevitDuplicateFilledRegionsRequest>(y, this.Formatter.Options);
                    this.DuplicateFilledRegionsRequested?.Invoke(duplicateFilledRegionsRequest);
                    break;
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType
                        .RequestSyncWithLinkedElement:
                    this.SyncWithLinkedElementRequested?.Invoke();
                    break;
                // CreateTopographyRequest messages reach TopographyRequested as a
                // GenerateTopographyRequest.
                case RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.CreateTopographyRequest:
                    y = (JsonElement)x.Payload;
                    var createTopographyRequest =
                        JsonSerializer.Deserialize<GenerateTopographyRequest>(y, this.Formatter.Options);
                    this.TopographyRequested?.Invoke(createTopographyRequest);
                    break;
            }
        }

        /// <summary>
        /// Unlike the other senders, this queues the write as a task on Scheduler, so it runs later
        /// on the constructing thread's context instead of on the caller's thread; the task isn't
        /// awaited, so the caller gets no result or exception back.
        /// </summary>
        public void SendLicenseStatus(ExternalAppLicenseStatus x)
        {
            var task = new System.Threading.Tasks.Task(() =>
            {
                var a = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                    RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitLicenseStatus, x);
                this.Send(a);
            });

            task.Start(this.Scheduler);
        }

        /// <summary>
        /// Both DisposeAsync calls are started without awaiting. Clearing the callbacks afterwards
        /// means any message still handled during disposal finds them null and is skipped.
        /// Connection itself is not reset here.
        /// </summary>
        public void Shutdown()
        {
            Connection?.DisposeAsync();
            Server.DisposeAsync();
            this.ComponentPicked = null;
            this.ComponentDeleted = null;
            this.ComponentsSelected = null;
            this.PlanaryLoaded = null;
            this.MarkerSetRequested = null;
            this.PlanaryUnloaded = null;
            this.MassingRequested = null;
            this.LevelsRequested = null;
            this.ExcelRequested = null;
            this.Import2DMapRequested = null;
            this.DuplicateFilledRegionsRequested = null;
            this.SyncWithLinkedElementRequested = null;
            this.TopographyRequested = null;
        }

        /// <summary>
        /// Fire-and-forget: the WriteAsync task isn't awaited, and with no Connection the message
        /// is dropped, not queued.
        /// </summary>
        private void Send(ExternalMessage x)

        {
            Connection?.WriteAsync(x);
        }

        /// <summary>
        /// Each Send method from here on builds one ExternalMessage of a fixed type and passes it
        /// to Send, so all share its no-client behaviour.
        /// </summary>
        public void SendExternalAppConfiguration(SetExternalAppConfiguration x)
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.ToPlanarySetExternalAppConfiguration, x);
            this.Send(m);
        }

        /// <summary>
        /// The payload is the list as given, encoded as a JSON array of strings.
        /// </summary>
        public void SendFilledRegionsDeleted(System.Collections.Generic.List<string> x)
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitFilledRegionDeleted, x);
            this.Send(m);
        }

        public void SendFilledRegionsModified(PlanaryFilledRegionUpdateRequest x)
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitFilledRegionsModified, x);
            this.Send(m);
        }

        /// <summary>
        /// This and the other Done and signal senders pass null as the payload, so only the message
        /// type carries meaning.
        /// </summary>
        public void SendExportExcelDone()
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitExportExcelDone, null);
            this.Send(m);
        }

        public void SendExportMassDone()
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitExportMassDone, null);
            this.Send(m);
        }

        public void  SendExportLevelsDone()
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitExportLevelsDone, null);
            this.Send(m);
        }

        public void SendMarkerSet()
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitOnMarkerSet, null);
            this.Send(m);
        }

        public void SendClosePlanary()
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitClosePlanary, null);
            this.Send(m);
        }

        public void SendDuplicateProjectWithGeometryDone(RevitDuplicateFilledRegionsResponse x)
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitDuplicateProjectWithGeometryDone, x);
            this.Send(m);
        }

        public void SendCreateTopographyDone()
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitCreateTopographyDone, null);
            this.Send(m);
        }

        public void SendComponentsPicked(PlanaryAddComponentResponse x)
        {
            var m = new RenroRix.PlanaryInterface.Model.Common.ExternalMessage(
                RenroRix.PlanaryInterface.Model.Common.ExternalMessageType.RevitComponentsPicked, x);
            this.Send(m);
        }

        /// <summary>
        /// Being async void, an exception from StopAsync can't reach a caller. The first client
        /// becomes Connection; any other that arrives while it is set is stopped, so messages only
        /// go to one client.
        /// </summary>
        private async void OnClientConnected(object x, ConnectionEventArgs<ExternalMessage> args)
        {
            if (Connection is null)
            {
                Connection = args.Connection;
            }
            else
            {
                await args.Connection.StopAsync();
            }
        }

        /// <summary>
        /// Only the tracked client clears Connection, so a rejected extra client disconnecting
        /// doesn't drop the active one; after the tracked client leaves, the next one to connect is
        /// accepted.
        /// </summary>
        private void OnClientDisconnected(object x, ConnectionEventArgs<ExternalMessage> args)
        {
            if (args.Connection == this.Connection)
            {
                this.Connection = null;
            }
        }

        /// <summary>
        /// Nothing here marshals onto Scheduler, so HandleMessage and the callbacks run on whatever
        /// thread the server raises MessageReceived from.
        /// </summary>
        private void OnMessageReceived(object x, ConnectionMessageEventArgs<ExternalMessage> args)
        {
            this.HandleMessage(args.Message);
        }
    }
}
