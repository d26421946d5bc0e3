// Stand-in for pjsua2 (PJSIP's SWIG C# binding): the audio device manager. Not the real library:
// it lists one stand-in device that can both capture and play. No sound card is opened.

using System;
using System.Collections.Generic;

/// <summary>
/// Lists audio devices. Devices are known by their index in enumDev's list.
/// </summary>
public class AudDevManager
{
    private readonly List<AudioDevInfo> devices = new List<AudioDevInfo>();
    private readonly AudioMedia captureMedia = new AudioMedia();
    private readonly AudioMedia playbackMedia = new AudioMedia();

    internal AudDevManager()
    {
        AudioDevInfo device = new AudioDevInfo();
        device.driver = "stand-in";
        device.name = "Stand-in audio device";
        device.inputCount = 1;
        device.outputCount = 1;
        devices.Add(device);
    }

    /// <summary>
    /// Re-scans the devices. The stand-in's one device never comes or goes, so the list stays.
    /// </summary>
    public void refreshDevs()
    {
    }

    public List<AudioDevInfo> enumDev()
    {
        return new List<AudioDevInfo>(devices);
    }

    /// <summary>
    /// The index of the device with this driver and name; throws ArgumentException for an unknown one.
    /// </summary>
    public int lookupDev(string drv_name, string dev_name)
    {
        for (int i = 0; i < devices.Count; i++)
        {
            if (devices[i].driver == drv_name && devices[i].name == dev_name)
            {
                return i;
            }
        }
        throw new ArgumentException("No audio device '" + dev_name + "' with driver '" + drv_name + "'.");
    }

    public void setCaptureDev(int capture_dev)
    {
    }

    public void setPlaybackDev(int playback_dev)
    {
    }

    /// <summary>
    /// The port of the capture device; the same object on every call.
    /// </summary>
    public AudioMedia getCaptureDevMedia()
    {
        return captureMedia;
    }

    /// <summary>
    /// The port of the playback device; the same object on every call.
    /// </summary>
    public AudioMedia getPlaybackDevMedia()
    {
        return playbackMedia;
    }
}
