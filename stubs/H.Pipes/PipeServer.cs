// Stand-in for H.Pipes, which no registry here serves. A client first connects to the named pipe,
// which only hands it the name of a pipe of its own; the server then serves it there as a
// PipeConnection and raises the events that its callers subscribe to. So the named pipe is free
// again for the next client, which reaches ClientConnected too.
//
// Pipe ACLs: under Mono on Linux a NamedPipeServerStream with a PipeSecurity throws
// PlatformNotSupportedException, and the current user's SID, which the ACL names, throws
// NotImplementedException. On those two exceptions, and only then, the server makes the same
// stream without the ACL.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes
{
    public sealed class PipeServer<T>
    {
        private readonly IFormatter formatter;
        private readonly List<PipeConnection<T>> connections = new List<PipeConnection<T>>();
        private readonly List<NamedPipeServerStream> waiting = new List<NamedPipeServerStream>();
        private NamedPipeServerStream listening;
        private volatile bool disposed;

        public PipeServer(string pipeName, IFormatter formatter)
        {
            PipeName = pipeName;
            this.formatter = formatter;
        }

        public string PipeName { get; }

        public Func<string, NamedPipeServerStream> CreatePipeStreamFunc { get; set; }

        public event EventHandler<ConnectionEventArgs<T>> ClientConnected;

        public event EventHandler<ConnectionEventArgs<T>> ClientDisconnected;

        public event EventHandler<ConnectionMessageEventArgs<T>> MessageReceived;

        public event EventHandler<ExceptionEventArgs> ExceptionOccurred;

        public Task StartAsync()
        {
            Task.Run(ListenAsync);
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            disposed = true;
            listening?.Dispose();
            lock (waiting)
            {
                waiting.ForEach(s => s.Dispose());
            }
            PipeConnection<T>[] open;
            lock (connections)
            {
                open = connections.ToArray();
            }
            foreach (var connection in open)
            {
                await connection.StopAsync().ConfigureAwait(false);
            }
        }

        private NamedPipeServerStream CreatePipeStream(string name)
        {
            NamedPipeServerStream stream = null;
            Exception error = null;
            // Mono counts a refused stream as an instance of the pipe, and keeps its socket
            // listening, until both are finalized: the stream first, then the socket, which a
            // client may already have reached. Its stack scan keeps the stream alive while a live
            // stack may still hold it, so the stream is made on a thread that has ended first.
            var thread = new Thread(() =>
            {
                try
                {
                    stream = CreatePipeStreamFunc?.Invoke(name);
                }
                catch (Exception exception)
                {
                    error = exception;
                }
            });
            thread.Start();
            thread.Join();
            if (error is PlatformNotSupportedException)
            {
                for (int round = 0; round < 2; round++)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            else if (error != null && !(error is NotImplementedException))
            {
                throw error;
            }
            return stream ?? new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, 0, 0);
        }

        private async Task ListenAsync()
        {
            while (!disposed)
            {
                try
                {
                    using (var handshake = CreatePipeStream(PipeName))
                    {
                        listening = handshake;
                        await handshake.WaitForConnectionAsync().ConfigureAwait(false);
                        string name = PipeName + "." + Guid.NewGuid().ToString("N");
                        var stream = CreatePipeStream(name);
                        lock (waiting)
                        {
                            waiting.Add(stream);
                        }
                        // Mono's accept can miss a client that connected before it began, so the
                        // client learns the name only once the accept on its pipe has begun.
                        _ = AcceptAsync(stream);
                        await PipeConnection<T>.WriteFrameAsync(handshake, Encoding.UTF8.GetBytes(name)).ConfigureAwait(false);
                    }
                }
                catch (Exception exception)
                {
                    if (!disposed)
                    {
                        ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(exception));
                        await Task.Delay(100).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// The client comes to its own pipe in its own time, while the named pipe serves the next
        /// one.
        /// </summary>
        private async Task AcceptAsync(NamedPipeServerStream stream)
        {
            try
            {
                await stream.WaitForConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
                return;
            }
            finally
            {
                lock (waiting)
                {
                    waiting.Remove(stream);
                }
            }
            Serve(new PipeConnection<T>(stream, formatter));
        }

        private void Serve(PipeConnection<T> connection)
        {
            connection.MessageReceived += (o, e) => MessageReceived?.Invoke(this, e);
            connection.ExceptionOccurred += (o, e) => ExceptionOccurred?.Invoke(this, e);
            connection.Disconnected += (o, e) =>
            {
                lock (connections)
                {
                    connections.Remove(connection);
                }
                ClientDisconnected?.Invoke(this, e);
            };
            lock (connections)
            {
                connections.Add(connection);
            }
            ClientConnected?.Invoke(this, new ConnectionEventArgs<T>(connection));
            connection.Start();
        }
    }
}
