/*
 * Advertises the local receive link over DNS-SD and keeps it matched to the personal sync engine's
 * current space. LocalNetwork reacts to the engine's Changed event and a 30-second timer. When the
 * engine is Ready in a space, it starts a LocalReceiver, wires it to the engine's receive
 * handlers, and has a new DnsSdAdvertiser announce the receiver's port under a name built from the
 * space id. The advertiser's background task registers through dnsapi, waits until disposal, then
 * deregisters. A failure sets Failed, and the next tick then tears down and rebuilds both.
 */
using System.Runtime.InteropServices;
using BelraTix.Core;

namespace BelraTix.Windows;

/// DNS-SD is the name both devices can query, and the receive link behind it.
/// The service is visible only while this PC is in a space and accepting it.
internal sealed class DnsSdAdvertiser : ILocalAdvertiser, IDisposable
{
    /// <summary>
    /// Status for a call that was accepted and will report through Completed. Any other status is
    /// final, and Submit returns it at once.
    /// </summary>
    private const uint RequestPending = 9506;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RegisterComplete(uint status, nint context, nint instance);

    /// <summary>
    /// Copied into unmanaged memory by Submit, so its field order and sizes must match what dnsapi
    /// reads. Run sets only Version and the instance; Submit fills Context and Callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RegisterRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public nint ServiceInstance;
        public nint Callback;
        public nint Context;
        public nint Credentials;
        public int UnicastEnabled;
    }

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint DnsServiceConstructInstance(string instanceName,
        string hostName, nint ip4, nint ip6, ushort port, ushort priority, ushort weight,
        uint propertyCount, nint keys, nint values);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern void DnsServiceFreeInstance(nint instance);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern uint DnsServiceDeRegister(nint request, nint cancel);

    // The callback can fire before DnsServiceRegister returns, so the request
    // and handle must outlive its stack frame. They stay alive until Run
    // deregisters during disposal.
    private readonly TaskCompletionSource<bool> _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _started;

    /// One fatal DNS-SD status stops the advertisement. The receive link
    /// stays serving, so this attempt can be dropped and started again.
    public bool Failed { get; private set; }

    public void Advertise(string serviceName, string serviceType, int port)
    {
        // Each advertiser registers once. LocalNetwork builds a new one rather than calling this
        // again.
        if (_started) throw new InvalidOperationException("Already advertising.");
        _started = true;
        // Run is not awaited and reports errors only through Failed and the crash log. The checked
        // cast makes a port such as 70000 throw here, after _started is already set.
        _ = Run(serviceName, serviceType, checked((ushort)port));
    }

    private async Task Run(string name, string type, ushort port)
    {
        nint instance = 0, request = 0;
        try
        {
            // The instance is named service.type.local on host MachineName.local, with no
            // addresses, priority, weight or properties.
            instance = DnsServiceConstructInstance(name + "." + type + ".local",
                Environment.MachineName + ".local", 0, 0, port, 0, 0, 0, 0, 0);
            if (instance == 0) throw new InvalidOperationException("DNS-SD instance creation failed.");
            request = Marshal.AllocHGlobal(Marshal.SizeOf<RegisterRequest>());
            var value = new RegisterRequest { Version = 1, ServiceInstance = instance };
            var status = await Submit(request, value, false);
            if (status != 0) throw new InvalidOperationException($"DNS-SD registration failed ({status}).");
            // Blocks until Dispose, then reuses the same request block and instance to deregister.
            await _stop.Task;
            status = await Submit(request, value, true);
            if (status != 0) CrashLog.Write("DNS-SD", new InvalidOperationException($"Deregistration failed ({status})."));
        }
        catch (Exception error)
        {
            Failed = true;
            CrashLog.Write("DNS-SD", error);
        }
        finally
        {
            // Runs on success, failure and throw alike.
            if (instance != 0) DnsServiceFreeInstance(instance);
            if (request != 0) Marshal.FreeHGlobal(request);
        }
    }

    private static Task<uint> Submit(nint request, RegisterRequest value, bool remove)
    {
        var source = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handle keeps the completion source reachable while native code holds only a pointer
        // to it in Context. It is freed here on a synchronous result or a throw, otherwise in
        // Completed.
        var completion = GCHandle.Alloc(source);
        value.Context = GCHandle.ToIntPtr(completion);
        value.Callback = Marshal.GetFunctionPointerForDelegate(Completed);
        Marshal.StructureToPtr(value, request, false);
        try
        {
            var status = remove ? DnsServiceDeRegister(request, 0) : DnsServiceRegister(request, 0);
            if (status != RequestPending)
            {
                completion.Free();
                source.SetResult(status);
            }
        }
        catch
        {
            completion.Free();
            throw;
        }
        return source.Task;
    }

    /// <summary>
    /// A static field, so the delegate behind the function pointer is not collected while a request
    /// is outstanding.
    /// </summary>
    private static readonly RegisterComplete Completed = (status, context, instance) =>
    {
        var completion = GCHandle.FromIntPtr(context);
        var source = (TaskCompletionSource<uint>)completion.Target!;
        if (instance != 0) DnsServiceFreeInstance(instance);
        completion.Free();
        source.TrySetResult(status);
    };

    /// <summary>
    /// Only releases Run to deregister; the native work finishes after this returns, and a second
    /// call does nothing.
    /// </summary>
    public void Dispose() => _stop.TrySetResult(true);
}

internal sealed class LocalNetwork : IDisposable
{
    private readonly SyncEngine _personal;
    private LocalReceiver? _receiver;
    private DnsSdAdvertiser? _advertiser;
    private Guid? _space;
    /// Dropped objects can leave an advertiser unfinished. Core may transfer
    /// the name once, so retrying restarts DNS-SD and adds a listener while
    /// the current space is still awake.
    private readonly System.Windows.Threading.DispatcherTimer _retry = new()
    {
        Interval = TimeSpan.FromSeconds(30)
    };

    public LocalNetwork(SyncEngine personal)
    {
        _personal = personal;
        personal.Changed += Update;
        _retry.Tick += Retry;
        _retry.Start();
        Update();
    }

    private void Retry(object? sender, EventArgs e) => Update();

    private void Update()
    {
        // The wanted space is the engine's SpaceId while Ready, otherwise null, meaning nothing is
        // served.
        var next = _personal.Phase == Phase.Ready ? _personal.SpaceId : null;
        // For the same space, space A with a failed advertiser falls through and rebuilds both; a
        // live receiver with a working advertiser returns.
        if (next == _space)
            // The timer may still need to restart DNS-SD after a failure.
            if (next is null || (_receiver is not null && _advertiser?.Failed != true)) return;
        Stop();
        _space = next;
        if (next is not { } id) return;
        try
        {
            _receiver = LocalReceiver.Start();
            _receiver.Handler = _personal.ReceiveLocal;
            _receiver.Acknowledgment = _personal.LocalAcknowledgment;
            _advertiser = new DnsSdAdvertiser();
            _advertiser.Advertise(LocalLink.ServiceName(id), "_belratix._tcp", _receiver.Port);
        }
        catch (Exception error)
        {
            CrashLog.Write("Local network", error);
            // _space keeps the new id while _receiver is null, so the timer retries the start.
            Stop();
        }
    }

    private void Stop()
    {
        // The advertiser is only signalled to deregister, and its task finishes on its own.
        _advertiser?.Dispose();
        _advertiser = null;
        _receiver?.Dispose();
        _receiver = null;
    }

    public void Dispose()
    {
        // Unhooking the timer and Changed first keeps a late event from starting a new receiver
        // after Stop.
        _retry.Stop();
        _retry.Tick -= Retry;
        _personal.Changed -= Update;
        Stop();
        _space = null;
    }
}
