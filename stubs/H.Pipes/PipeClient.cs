// Stand-in for H.Pipes, which no registry here serves: the client end that the Planary stand-in
// uses. The named pipe hands it the name of its own pipe, where it talks through a PipeConnection.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes
{
    public sealed class PipeClient<T>
    {
        private readonly string pipeName;
        private readonly IFormatter formatter;
        private PipeConnection<T> connection;

        public PipeClient(string pipeName, IFormatter formatter)
        {
            this.pipeName = pipeName;
            this.formatter = formatter;
        }

        public event EventHandler<ConnectionMessageEventArgs<T>> MessageReceived;

        public event EventHandler<ConnectionEventArgs<T>> Disconnected;

        /// <summary>
        /// Waits up to the timeout for the server to listen. A handshake that the server drops or
        /// leaves unanswered while it renews its listener is tried again.
        /// </summary>
        public async Task ConnectAsync(int timeoutMilliseconds)
        {
            var watch = Stopwatch.StartNew();
            string name = null;
            while (name == null)
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    throw new TimeoutException();
                }
                try
                {
                    using (var handshake = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        await handshake.ConnectAsync(timeoutMilliseconds).ConfigureAwait(false);
                        var frame = PipeConnection<T>.ReadFrameAsync(handshake);
                        if (await Task.WhenAny(frame, Task.Delay(2000)).ConfigureAwait(false) == frame && await frame.ConfigureAwait(false) is byte[] bytes)
                        {
                            name = Encoding.UTF8.GetString(bytes);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
            var stream = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await stream.ConnectAsync(timeoutMilliseconds).ConfigureAwait(false);
            connection = new PipeConnection<T>(stream, formatter);
            connection.MessageReceived += (o, e) => MessageReceived?.Invoke(this, e);
            connection.Disconnected += (o, e) => Disconnected?.Invoke(this, e);
            connection.Start();
        }

        public Task WriteAsync(T value)
        {
            return connection.WriteAsync(value);
        }

        public Task DisposeAsync()
        {
            return connection?.StopAsync() ?? Task.CompletedTask;
        }
    }
}
