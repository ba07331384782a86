using System.Net;
using System.Net.Sockets;

namespace BelraTix.Core;

/// <summary>
/// The receiving side of the LAN fast path: a TCP listener for nearby senders.
/// A peer connects and sends one <see cref="LocalLink"/> header naming the
/// message (and therefore which key applies), then the envelope, which is
/// handed to <see cref="Handler"/>. Which device sent it is established on
/// decrypt, exactly as it is over the relay - this layer only delivers bytes.
/// </summary>
public sealed class LocalReceiver : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// At most four peers are served at once; a connection beyond that is closed at accept rather
    /// than queued.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(4, 4);
    private int _disposed;

    /// <summary>The port the listener bound, learned only on a successful start.</summary>
    public int Port { get; private set; }

    /// <summary>
    /// Decides an envelope's fate. A true result means the body has been
    /// durably accepted, and the sender then gets the acknowledgement from
    /// <see cref="Acknowledgment"/>; a deliberate rejection returns false; a
    /// failure may throw. Any refusal makes the sender fall back to the relay.
    /// </summary>
    public Func<Guid, byte[], CancellationToken, Task<bool>> Handler { get; set; }
        = (_, _, _) => Task.FromResult(false);

    /// <summary>The acknowledgement sent only after <see cref="Handler"/> has accepted the item.</summary>
    public Func<Guid, byte[]> Acknowledgment { get; set; } = _ => null;

    /// <summary>Bounds a stalled peer so the fallback is not delayed indefinitely.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(60);

    private LocalReceiver(TcpListener listener) => _listener = listener;

    public static LocalReceiver Start(bool loopbackOnly = false, TimeSpan? timeout = null)
    {
        // IPv6Any is dual-stack wherever the OS supports IPv6, so the one
        // listener carries both families, as phone to desktop needs on a LAN.
        TcpListener listener;
        if (loopbackOnly)
            listener = new TcpListener(IPAddress.Loopback, 0);
        else if (!Socket.OSSupportsIPv6)
            listener = new TcpListener(IPAddress.Any, 0);
        else
        {
            listener = new TcpListener(IPAddress.IPv6Any, 0);
            listener.Server.DualMode = true;
        }

        try { listener.Start(); }
        catch { listener.Stop(); throw; }

        // Binding port 0 lets the OS choose, so the real port is read back here.
        var receiver = new LocalReceiver(listener)
        {
            Port = ((IPEndPoint)listener.LocalEndpoint).Port,
            Timeout = timeout ?? TimeSpan.FromSeconds(60),
        };
        // Not awaited: the loop runs in the background and Start returns once bound.
        receiver.AcceptLoop();
        return receiver;
    }

    private async Task AcceptLoop()
    {
        TcpClient client = null;
        var clients = new List<Task>();
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (OperationCanceledException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) when (_stop.IsCancellationRequested) { return; }
                catch (SocketException) { await Task.Delay(250, _stop.Token); continue; }

                if (!_slots.Wait(0))
                {
                    client.Dispose(); // saturated; phone times out and falls back
                    continue;
                }

                // Finished tasks are pruned so the list does not grow over a long run.
                clients.RemoveAll(task => task.IsCompleted);
                clients.Add(Serve(client));
                client = null;
            }
        }
        catch (OperationCanceledException) { return; }
        finally
        {
            // Every Serve must finish before the semaphore and token source are disposed, because
            // each releases a slot and uses the stop token.
            await Task.WhenAll(clients);
            _slots.Dispose();
            _stop.Dispose();
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // One deadline covers the header, body, handler and reply together, not each step.
        timeout.CancelAfter(Timeout);

        try
        {
            var stream = client.GetStream();

            var header = new byte[24];
            await stream.ReadExactlyAsync(header, timeout.Token);
            var parsed = LocalLink.ParseHeader(header);
            if (parsed is not { } request) return; // not for us
            var (id, length) = request;

            var envelope = new byte[length];
            await stream.ReadExactlyAsync(envelope, timeout.Token);

            bool ok;
            // WaitAsync keeps a handler that ignores the token from holding the slot past the
            // deadline.
            try { ok = await Handler(id, envelope, timeout.Token).WaitAsync(timeout.Token); }
            catch { ok = false; } // a crash in the handler counts as a refusal

            byte[] ack = null;
            if (ok)
            {
                try { ack = Acknowledgment(id); }
                catch { ack = null; }
            }

            // Only a 33-byte acknowledgement starting with 2 is forwarded; anything else is
            // replaced by one zero byte.
            var verdict = ack is { Length: 33 } &&
                          ack[0] == 2 ? ack : new byte[1];
            await stream.WriteAsync(verdict, timeout.Token);
            await stream.FlushAsync(timeout.Token);
        }
        catch { /* dead, refused or silent peer: it falls back or retries */ }
        finally { _slots.Release(); }
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here and do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancel before stopping, so the socket error from the stopped listener ends the accept
        // loop instead of being retried.
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
    }
}
