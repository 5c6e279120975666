// Stand-in for the Planary program, the companion app that PlanaryPipeServer starts. It takes the
// pipe name from its argument and connects. It sends the ExternalMessages of the script file that
// PLANARY_SCRIPT names, one JSON line each, and appends every message it receives, one JSON line
// each, to the log that PLANARY_LOG names. It exits when the pipe closes.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using a;
using H.Formatters;
using H.Pipes;

namespace Planary
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string argument = args[0];
            string pipeName = argument.Substring(k.숸().Length, argument.Length - k.숸().Length - k.슫().Length);
            string log = Environment.GetEnvironmentVariable("PLANARY_LOG");
            string script = Environment.GetEnvironmentVariable("PLANARY_SCRIPT");
            var closed = new TaskCompletionSource<bool>();
            var client = new PipeClient<string>(k.쉦() + pipeName, new TextFormatter());
            client.MessageReceived += (o, e) =>
            {
                lock (closed)
                {
                    File.AppendAllText(log, e.Message + Environment.NewLine);
                }
            };
            client.Disconnected += (o, e) => closed.TrySetResult(true);
            client.ConnectAsync(30000).Wait();
            if (!string.IsNullOrEmpty(script))
            {
                foreach (string line in File.ReadAllLines(script))
                {
                    if (line.Length > 0)
                    {
                        client.WriteAsync(line).Wait();
                    }
                }
            }
            closed.Task.Wait();
            return 0;
        }

        /// <summary>
        /// The JSON text as it is, in UTF-16 like the interface library's formatter.
        /// </summary>
        private sealed class TextFormatter : IFormatter
        {
            public byte[] Serialize(object obj) => Encoding.Unicode.GetBytes((string)obj);

            public T Deserialize<T>(byte[] bytes) => (T)(object)Encoding.Unicode.GetString(bytes);
        }
    }
}
