// Stand-in for pjsua2 (PJSIP's SWIG C# binding): the library endpoint. Not the real library: it
// keeps the library's life-cycle state and its registered threads, and opens no network socket.

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// The library instance. The order is libCreate, libInit, transportCreate, libStart, and
/// libDestroy at the end; a step out of order throws InvalidOperationException.
/// </summary>
public class Endpoint : IDisposable
{
    private readonly object sync = new object();
    private readonly Dictionary<int, string> registeredThreads = new Dictionary<int, string>();
    private readonly List<TransportConfig> transports = new List<TransportConfig>();
    private EpConfig config;
    private bool created;
    private bool started;
    private AudDevManager audioDevices;

    public void libCreate()
    {
        lock (sync)
        {
            if (created)
            {
                throw new InvalidOperationException("The library has already been created.");
            }
            created = true;
            // The thread that creates the library is registered with it.
            registeredThreads[Thread.CurrentThread.ManagedThreadId] = Thread.CurrentThread.Name;
        }
    }

    public void libInit(EpConfig prmEpConfig)
    {
        if (prmEpConfig == null)
        {
            throw new ArgumentNullException(nameof(prmEpConfig));
        }
        lock (sync)
        {
            RequireCreated();
            if (config != null)
            {
                throw new InvalidOperationException("The library has already been initialized.");
            }
            config = prmEpConfig;
        }
    }

    /// <summary>
    /// Adds a transport and returns its id (0 for the first, then 1, 2, ...).
    /// </summary>
    public int transportCreate(pjsip_transport_type_e type, TransportConfig cfg)
    {
        if (cfg == null)
        {
            throw new ArgumentNullException(nameof(cfg));
        }
        if (cfg.port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(cfg), "The port must be 0 to 65535.");
        }
        lock (sync)
        {
            RequireInitialized();
            transports.Add(cfg);
            return transports.Count - 1;
        }
    }

    public void libStart()
    {
        lock (sync)
        {
            RequireInitialized();
            if (transports.Count == 0)
            {
                throw new InvalidOperationException("A transport must be created before libStart.");
            }
            if (started)
            {
                throw new InvalidOperationException("The library has already been started.");
            }
            started = true;
        }
    }

    public void libDestroy()
    {
        lock (sync)
        {
            created = false;
            started = false;
            config = null;
            transports.Clear();
            registeredThreads.Clear();
            audioDevices = null;
        }
    }

    public bool libIsThreadRegistered()
    {
        lock (sync)
        {
            return created && registeredThreads.ContainsKey(Thread.CurrentThread.ManagedThreadId);
        }
    }

    public void libRegisterThread(string name)
    {
        lock (sync)
        {
            RequireCreated();
            registeredThreads[Thread.CurrentThread.ManagedThreadId] = name;
        }
    }

    /// <summary>
    /// The endpoint's one audio device manager; every call returns the same object.
    /// </summary>
    public AudDevManager audDevManager()
    {
        lock (sync)
        {
            RequireCreated();
            if (audioDevices == null)
            {
                audioDevices = new AudDevManager();
            }
            return audioDevices;
        }
    }

    public virtual void Dispose()
    {
        libDestroy();
    }

    public virtual void onNatCheckStunServersComplete(OnNatCheckStunServersCompleteParam prm)
    {
    }

    public virtual void onNatDetectionComplete(OnNatDetectionCompleteParam prm)
    {
    }

    public virtual void onSelectAccount(OnSelectAccountParam prm)
    {
    }

    public virtual void onTimer(OnTimerParam prm)
    {
    }

    public virtual void onTransportState(OnTransportStateParam prm)
    {
    }

    private void RequireCreated()
    {
        if (!created)
        {
            throw new InvalidOperationException("libCreate has not been called.");
        }
    }

    private void RequireInitialized()
    {
        RequireCreated();
        if (config == null)
        {
            throw new InvalidOperationException("libInit has not been called.");
        }
    }
}
