// Stand-in for pjsua2 (PJSIP's SWIG C# binding): the library endpoint. Not the real library: it
// keeps the threads registered with it and the number of its transports, and opens no network
// socket.

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// The library instance. The order is libCreate, libInit, transportCreate, libStart, and
/// libDestroy at the end.
/// </summary>
public class Endpoint : IDisposable
{
    private readonly object sync = new object();
    private readonly Dictionary<int, string> registeredThreads = new Dictionary<int, string>();
    private int transportCount;
    private bool created;
    private AudDevManager audioDevices;

    public void libCreate()
    {
        lock (sync)
        {
            created = true;
            // The thread that creates the library is registered with it.
            registeredThreads[Thread.CurrentThread.ManagedThreadId] = Thread.CurrentThread.Name;
        }
    }

    public void libInit(EpConfig prmEpConfig)
    {
    }

    /// <summary>
    /// Adds a transport and returns its id (0 for the first, then 1, 2, ...).
    /// </summary>
    public int transportCreate(pjsip_transport_type_e type, TransportConfig cfg)
    {
        lock (sync)
        {
            return transportCount++;
        }
    }

    public void libStart()
    {
    }

    public void libDestroy()
    {
        lock (sync)
        {
            created = false;
            transportCount = 0;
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
}
