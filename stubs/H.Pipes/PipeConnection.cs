// Stand-in for H.Pipes, which no registry here serves. One end of a pipe: each message goes as a
// frame, a four-byte little-endian length followed by the formatter's bytes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes
{
    public sealed class PipeConnection<T>
    {
        private readonly PipeStream stream;
        private readonly IFormatter formatter;
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private Task readTask;
        private volatile bool stopped;

        internal PipeConnection(PipeStream stream, IFormatter formatter)
        {
            this.stream = stream;
            this.formatter = formatter;
        }

        public event EventHandler<ConnectionMessageEventArgs<T>> MessageReceived;

        public event EventHandler<ConnectionEventArgs<T>> Disconnected;

        public event EventHandler<ExceptionEventArgs> ExceptionOccurred;

        internal void Start()
        {
            readTask = Task.Run(ReadAllAsync);
        }

        /// <summary>
        /// Takes no cancellation token, unlike H.Pipes, whose WriteAsync also accepts one.
        /// </summary>
        public async Task WriteAsync(T value)
        {
            byte[] payload = formatter.Serialize(value);
            await writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await WriteFrameAsync(stream, payload).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// Closes the pipe once the writes under way are done; the read loop then ends and raises
        /// Disconnected once.
        /// </summary>
        public async Task StopAsync()
        {
            stopped = true;
            await writeLock.WaitAsync().ConfigureAwait(false);
            stream.Dispose();
            if (readTask != null)
            {
                await readTask.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns a Task, and the class declares no IAsyncDisposable, unlike H.Pipes, whose
        /// PipeConnection implements it with a ValueTask DisposeAsync.
        /// </summary>
        public Task DisposeAsync()
        {
            return StopAsync();
        }

        private async Task ReadAllAsync()
        {
            try
            {
                byte[] payload;
                while (!stopped && (payload = await ReadFrameAsync(stream).ConfigureAwait(false)) != null)
                {
                    try
                    {
                        MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T>(this, formatter.Deserialize<T>(payload)));
                    }
                    catch (Exception exception)
                    {
                        ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(exception));
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
            {
            }
            finally
            {
                stream.Dispose();
                Disconnected?.Invoke(this, new ConnectionEventArgs<T>(this));
            }
        }

        internal static async Task WriteFrameAsync(Stream stream, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 4];
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
            payload.CopyTo(frame, 4);
            await stream.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the other end closed the pipe.
        /// </summary>
        internal static async Task<byte[]> ReadFrameAsync(Stream stream)
        {
            byte[] header = await ReadExactlyAsync(stream, 4).ConfigureAwait(false);
            return header == null ? null : await ReadExactlyAsync(stream, BitConverter.ToInt32(header, 0)).ConfigureAwait(false);
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = await stream.ReadAsync(buffer, offset, count - offset).ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }
                offset += read;
            }
            return buffer;
        }
    }
}
