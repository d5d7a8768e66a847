/*
 * Keeps a newline-delimited text connection to a fixed host and port alive in the background,
 * reconnecting with backoff whenever it drops. StartAsync launches a single run loop that
 * connects, optionally sends an initial line, starts a per-connection heartbeat and hands each
 * received line to OnMessageReceived. SendAsync and the heartbeat write to the current stream
 * under a shared send lock, while _sync guards start-up and reads of the stream field. Dispose
 * cancels the loop, waits briefly and closes the socket.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obrilia.Services
{
    public class TcpClientManager : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        /// <summary>
        /// Replaced by the run loop on each connection and set to null by DisposeClient; SendAsync
        /// reads _stream only through a snapshot taken under _sync.
        /// </summary>
        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>
        /// Linked to the token given to StartAsync, so cancelling either one stops the run loop,
        /// its heartbeat and any pending reconnect delay.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _runTask;

        /// <summary>
        /// Handlers are awaited one line at a time, so the next line is not read until the handler
        /// finishes; handler exceptions are swallowed and keep the connection open.
        /// </summary>
        public event Func<string, Task> OnMessageReceived;

        public bool IsConnected => _client?.Connected ?? false;
        /// <summary>
        /// Can be true while IsConnected is false, for example during a reconnect delay.
        /// </summary>
        public bool IsActive => _runTask != null && !_runTask.IsCompleted && !(_cts?.IsCancellationRequested ?? false);

        // guards start-up and the stream snapshot taken before sending
        private readonly object _sync = new object();

        // one write at a time on the stream (heartbeat and callers share it)
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        // heartbeat interval to keep mobile network/NAT alive
        private readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(15);

        public TcpClientManager(string host, int port)
        {
            _host = host;
            _port = port;
        }

        // convenience overload used by callers that don't want to pass an initial message
        public Task StartAsync(CancellationToken token = default(CancellationToken))
        {
            return StartAsync(null, token);
        }

        /// <summary>
        /// While a loop is running, another call returns that loop's task, which completes only
        /// when the loop stops; otherwise the returned task completes on the first successful
        /// connect, or is cancelled if the loop ends before one.
        /// </summary>
        public Task StartAsync(string initialMessage, CancellationToken token = default(CancellationToken))
        {
            lock (_sync)
            {
                if (_runTask != null && !_runTask.IsCompleted)
                {
                    // return the existing active run task
                    return _runTask;
                }

                _cts?.Dispose();
                _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                var ct = _cts.Token;

                var connectedTcs = new TaskCompletionSource<bool>();

                _runTask = Task.Run(async () =>
                {
                    var attemptDelay = TimeSpan.FromSeconds(1);
                    var maxDelay = TimeSpan.FromSeconds(30);

                    while (!ct.IsCancellationRequested)
                    {
                        CancellationTokenSource heartbeatCts = null;
                        try
                        {
                            _client = new TcpClient();
                            // allow task to be cancelled when ct signaled
                            await _client.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
                            _stream = _client.GetStream();

                            // reset backoff on successful connect
                            attemptDelay = TimeSpan.FromSeconds(1);

                            // The initial message is sent again after every reconnect, so the
                            // server sees it at the start of each session.
                            if (!string.IsNullOrWhiteSpace(initialMessage))
                            {
                                var helloBytes = Encoding.UTF8.GetBytes(initialMessage + "\n");
                                await _stream.WriteAsync(helloBytes, 0, helloBytes.Length, ct).ConfigureAwait(false);
                                await _stream.FlushAsync(ct).ConfigureAwait(false);
                            }

                            // start this connection's heartbeat loop in background (stopped when the connection ends)
                            // use Task.Run so it starts immediately regardless of loop state
                            heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            var heartbeatToken = heartbeatCts.Token;
                            // Not awaited; it stops through heartbeatCts, which the finally block
                            // cancels when this connection ends.
                            Task.Run(() => HeartbeatLoop(heartbeatToken), ct);

                            // mark connected and notify any waiter
                            connectedTcs.TrySetResult(true);

                            using (var reader = new StreamReader(_stream, Encoding.UTF8, false, 4096, leaveOpen: true))
                            {
                                while (!ct.IsCancellationRequested && _client.Connected)
                                {
                                    string line = null;
                                    try
                                    {
                                        line = await reader.ReadLineAsync().ConfigureAwait(false);
                                    }
                                    catch (IOException)
                                    {
                                        // likely connection dropped
                                        break;
                                    }

                                    // A null line means the peer closed the connection; leaving
                                    // the read loop lets the finally block clean up and the outer
                                    // loop reconnect.
                                    if (line == null)
                                    {
                                        // remote closed socket
                                        break;
                                    }

                                    var handler = OnMessageReceived;
                                    if (handler != null)
                                    {
                                        try
                                        {
                                            await handler(line).ConfigureAwait(false);
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation during connect or the initial send ends the whole run
                            // loop; other exceptions fall through to the reconnect delay.
                            break;
                        }
                        catch
                        {
                            // ignore and retry while not cancelled
                        }
                        finally
                        {
                            heartbeatCts?.Cancel();
                            heartbeatCts?.Dispose();
                            DisposeClient();
                        }

                        try
                        {
                            // exponential backoff with cap, but end immediately on cancellation
                            await Task.Delay(attemptDelay, ct).ConfigureAwait(false);
                            // The delay doubles after each wait, capped at 30 seconds: 1, 2, 4, 8,
                            // 16, 30, 30; a successful connect resets it, so the first retry after
                            // a dropped connection waits 1 second.
                            attemptDelay = TimeSpan.FromSeconds(Math.Min(maxDelay.TotalSeconds, attemptDelay.TotalSeconds * 2));
                        }
                        catch (OperationCanceledException)
                        {
                            // fall out of the while loop on cancellation
                            break;
                        }
                    }

                    // ended before any connection: the caller's wait ends too
                    connectedTcs.TrySetCanceled();
                });

                // TrySetResult and TrySetCanceled ignore calls after the first outcome, so later
                // reconnects and the final cancel leave an already completed task unchanged.
                return connectedTcs.Task;
            }
        }

        private async Task HeartbeatLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(_heartbeatInterval, token).ConfigureAwait(false);
                    // A ping is sent only while the socket reports connected, and its failure is
                    // ignored here, though SendAsync's error path still closes that connection.
                    if (IsConnected)
                    {
                        // best-effort, ignore failures
                        try
                        {
                            await SendAsync("{\"type\":\"ping\"}", token).ConfigureAwait(false);
                        }
                        catch { }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // continue loop
                }
            }
        }

        public async Task SendAsync(string text, CancellationToken token = default(CancellationToken))
        {
            // Empty or whitespace-only text returns without any connection check.
            if (string.IsNullOrWhiteSpace(text)) return;

            NetworkStream streamSnapshot;
            lock (_sync)
            {
                streamSnapshot = _stream;
            }

            if (streamSnapshot == null)
                throw new InvalidOperationException("TCP not connected");

            // A trailing newline frames each message as one line, matching how the receive side
            // splits incoming data.
            var data = Encoding.UTF8.GetBytes(text + "\n");

            // Do not hold _sync while awaiting socket I/O (can freeze UI and create send/receive deadlocks); the send lock is awaited.
            await _sendLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await streamSnapshot.WriteAsync(data, 0, data.Length, token).ConfigureAwait(false);
                await streamSnapshot.FlushAsync(token).ConfigureAwait(false);
            }
            catch
            {
                // only this stream's connection is dropped, not one the run loop has opened since
                lock (_sync)
                {
                    // Only the connection this send used is closed; a stream the run loop has
                    // opened since is left alone.
                    if (_stream == streamSnapshot)
                        DisposeClient();
                }
                throw;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Each close is wrapped separately so one failure still lets the rest run and both fields
        /// get cleared.
        /// </summary>
        private void DisposeClient()
        {
            try { _stream?.Close(); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _client?.Close(); } catch { }
            _stream = null;
            _client = null;
        }

        public void Dispose()
        {
            try { _cts?.Cancel(); } catch { }
            // Waits at most two seconds for the loop to stop, then closes the socket regardless.
            try { _runTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            DisposeClient();
            _cts?.Dispose();
            _cts = null;
            _runTask = null;
        }
    }
}
