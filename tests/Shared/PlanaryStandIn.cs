using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using RenroRix.PlanaryInterface.Model.Common;
using RenroRix.PlanaryInterface.Pipes;

namespace RenroRix.Tests
{
    /// <summary>
    /// Writes the script that the Planary stand-in sends and reads the log of what it received.
    /// </summary>
    public sealed class PlanaryStandIn
    {
        public static readonly PipeJsonFormatter Formatter = new PipeJsonFormatter();

        /// <summary>
        /// Runs while a test waits; a test on a UI thread pumps its messages here.
        /// </summary>
        public static Action Pump = () => Thread.Sleep(20);

        public PlanaryStandIn(params ExternalMessage[] script)
        {
            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            LogPath = Path.Combine(Folder, "planary.log");
            string scriptPath = Path.Combine(Folder, "script.jsonl");
            File.WriteAllLines(scriptPath, script.Select(m => JsonSerializer.Serialize(m, Formatter.Options)));
            Environment.SetEnvironmentVariable("PLANARY_SCRIPT", scriptPath);
            Environment.SetEnvironmentVariable("PLANARY_LOG", LogPath);
        }

        public string Folder { get; }

        public string LogPath { get; }

        public static ExternalMessage Message(ExternalMessageType type, object payload = null)
        {
            return new ExternalMessage(type, payload);
        }

        public static void WaitFor(Func<bool> condition, int timeoutMilliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    throw new TimeoutException();
                }
                Pump();
            }
        }

        /// <summary>
        /// What the stand-in received so far, up to the last line it has ended; the payloads stay
        /// JSON.
        /// </summary>
        public List<ExternalMessage> Received()
        {
            if (!File.Exists(LogPath))
            {
                return new List<ExternalMessage>();
            }
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                string text = reader.ReadToEnd();
                return text.Substring(0, text.LastIndexOf('\n') + 1).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => JsonSerializer.Deserialize<ExternalMessage>(line, Formatter.Options)).ToList();
            }
        }

        /// <summary>
        /// Waits until the stand-in has received a message of that type, and returns the last such.
        /// </summary>
        public ExternalMessage WaitFor(ExternalMessageType type, int count = 1)
        {
            WaitFor(() => Received().Count(m => m.MessageType == type) >= count);
            return Received().Last(m => m.MessageType == type);
        }

        public static T Payload<T>(ExternalMessage message)
        {
            return ((JsonElement)message.Payload).Deserialize<T>(Formatter.Options);
        }
    }
}
