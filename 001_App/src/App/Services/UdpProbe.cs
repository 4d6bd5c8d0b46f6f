/*
 * Binds a UDP socket on loopback and learns a peer's endpoint from the datagram received by
 * WaitForReplyAsync. It then sends to that peer, either one datagram at a time or by replaying a
 * file's frames at their recorded times, scaled by a rate. Sends need a known peer: SendFileAsync
 * throws without one, and SendCoreAsync silently drops the data. Every datagram from both send
 * paths goes through SendCoreAsync, which counts each successful send in SentCount.
 */
namespace App.Services
{
    /// <summary>
    /// Sends and receives probe datagrams on the loopback interface.
    /// </summary>
    public sealed class UdpProbe : System.IAsyncDisposable
    {

        public const int DefaultRetries = 4;

        private readonly System.Net.Sockets.UdpClient _client;

        private readonly System.Action<string> _log;

        /// <summary>
        /// Endpoint of the peer that sent the last reply.
        /// </summary>
        private System.Net.IPEndPoint _remoteEndPoint;

        private readonly int _localPort;

        private long _sentCount;

        public int LocalPort => _localPort;

        public long SentCount
        {
            get => _sentCount;
            private set => _sentCount = value;
        }

        /// <summary>
        /// Binds the probe to the loopback address on the given port (0 picks a free port).
        /// </summary>
        public UdpProbe(System.Action<string> log = default, int port = default)
        {
            _log = log;
            _client = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port));

            // Read back from the bound socket so that a requested port of 0 reports the port the
            // operating system actually chose.
            _localPort = ((System.Net.IPEndPoint)_client.Client.LocalEndPoint).Port;
            _log?.Invoke($"{Localization.Messages.ProbeListening()}{LocalPort}");
        }

        /// <summary>
        /// Waits for a datagram from the peer and remembers its endpoint.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> WaitForReplyAsync(System.TimeSpan timeout, System.Threading.CancellationToken token)
        {
            // Linking with the caller's token lets either the timeout or the caller end the
            // receive; both raise OperationCanceledException and return false, so the caller
            // cannot tell them apart.
            using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
            linked.CancelAfter(timeout);
            try
            {
                var result = await _client.ReceiveAsync(linked.Token).ConfigureAwait(false);
                // Each successful call replaces the peer, so later sends go to whoever replied
                // most recently.
                _remoteEndPoint = result.RemoteEndPoint;
                _log?.Invoke($"{Localization.Messages.ReplyReceived()}{_remoteEndPoint}");

                return true;
            }
            catch (System.OperationCanceledException)
            {
                _log?.Invoke(Localization.Messages.ReplyTimedOut());

                return false;
            }
        }

        /// <summary>
        /// Replays the recorded frames of a file to the peer, keeping their timing scaled by the rate.
        /// </summary>
        public async System.Threading.Tasks.Task SendFileAsync(string path, double rate = 1, uint? limit = null, System.Action<uint> onProgress = null, System.Threading.CancellationToken token = default)
        {
            if (_remoteEndPoint == null)
            {
                throw new System.InvalidOperationException(Localization.Messages.NoRemoteEndpoint());
            }
            // Zero or negative rates fall back to real-time playback, avoiding division by zero or
            // negative scheduling below.
            if (rate <= 0)
                rate = 1;
            using var reader = new ReplayReader(path);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            foreach (var frame in reader.ReadFrames())
            {
                if (token.IsCancellationRequested)
                    break;
                // Playback stops at the first frame whose timestamp exceeds the limit, which is in
                // the same units as Timestamp.
                if (limit != null && frame.Timestamp > limit.Value)
                    break;

                // Timestamps are treated as milliseconds from the start of playback. For example,
                // a frame at 1000 with rate 2 is due 500 ms after the stopwatch started; if 300 ms
                // have elapsed, it waits 200 ms. If playback is running late, the wait is negative
                // and the frame is sent immediately.
                var wait = System.TimeSpan.FromMilliseconds(frame.Timestamp / rate) - stopwatch.Elapsed;
                if (wait > System.TimeSpan.Zero)
                {
                    try
                    {
                        await System.Threading.Tasks.Task.Delay(wait, token).ConfigureAwait(false);
                    }
                    catch (System.OperationCanceledException)
                    {
                        // Cancellation during the delay ends playback quietly instead of
                        // propagating the exception.
                        break;
                    }
                }
                await SendCoreAsync(frame.Payload, token).ConfigureAwait(false);

                onProgress?.Invoke(frame.Timestamp);
            }
        }

        /// <summary>
        /// Sends a datagram to the peer.
        /// </summary>
        public System.Threading.Tasks.Task SendAsync(byte[] data, System.Threading.CancellationToken token = default)
        {
            return SendCoreAsync(data, token);
        }

        private async System.Threading.Tasks.Task SendCoreAsync(byte[] data, System.Threading.CancellationToken token)
        {

            // Data shorter than 4 bytes, or sent before any peer is known, is dropped without
            // logging or counting.
            if (_remoteEndPoint == null || data.Length < 4)
                return;

            try
            {
                await _client.SendAsync(data, data.Length, _remoteEndPoint).ConfigureAwait(false);
                // Incremented only after the send completes without a socket error.
                SentCount = SentCount + 1;
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Socket errors are logged and swallowed, so file playback continues with the next
                // frame.
                _log?.Invoke($"{Localization.Messages.SendFailed()}{ex.SocketErrorCode}");
            }
        }

        /// <summary>
        /// Reads a little-endian port number from the start of a buffer.
        /// </summary>
        public static ushort ReadPort(System.ReadOnlySpan<byte> data)
        {
            // Buffers shorter than two bytes yield 0, which looks the same as a real port value of
            // 0.
            if (data.Length < 2)
            {
                return 0;
            }
            // For example, the bytes 0x50 0x00 give port 80.
            return System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data);
        }

        public System.Threading.Tasks.ValueTask DisposeAsync()
        {
            _client.Dispose();

            return System.Threading.Tasks.ValueTask.CompletedTask;
        }
    }
}
