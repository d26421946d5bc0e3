// Stand-in for pjsua2 (PJSIP's SWIG C# binding): media ports. Not the real library: no audio
// flows. An AudioMedia keeps its levels and the ports it transmits to; a player checks and keeps
// its file.

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// A media port of the library's conference bridge.
/// </summary>
public class Media : IDisposable
{
    public virtual void Dispose()
    {
    }
}

/// <summary>
/// An audio port. Levels are factors: 1 leaves the audio unchanged and 0 silences it.
/// </summary>
public class AudioMedia : Media
{
    private readonly List<AudioMedia> sinks = new List<AudioMedia>();
    private float txLevel = 1;
    private float rxLevel = 1;

    public static AudioMedia typecastFromMedia(Media media)
    {
        if (media == null)
        {
            throw new ArgumentNullException(nameof(media));
        }
        AudioMedia audio = media as AudioMedia;
        if (audio == null)
        {
            throw new InvalidCastException("The media is not an audio media.");
        }
        return audio;
    }

    /// <summary>
    /// Sets the level of the audio this port sends.
    /// </summary>
    public void adjustTxLevel(float level)
    {
        txLevel = CheckLevel(level);
    }

    /// <summary>
    /// Sets the level of the audio this port receives.
    /// </summary>
    public void adjustRxLevel(float level)
    {
        rxLevel = CheckLevel(level);
    }

    /// <summary>
    /// Starts sending this port's audio to sink; starting twice keeps one connection.
    /// </summary>
    public void startTransmit(AudioMedia sink)
    {
        if (sink == null)
        {
            throw new ArgumentNullException(nameof(sink));
        }
        lock (sinks)
        {
            if (!sinks.Contains(sink))
            {
                sinks.Add(sink);
            }
        }
    }

    /// <summary>
    /// Stops sending this port's audio to sink; stopping a connection that does not exist does nothing.
    /// </summary>
    public void stopTransmit(AudioMedia sink)
    {
        if (sink == null)
        {
            throw new ArgumentNullException(nameof(sink));
        }
        lock (sinks)
        {
            sinks.Remove(sink);
        }
    }

    public override void Dispose()
    {
        lock (sinks)
        {
            sinks.Clear();
        }
        base.Dispose();
    }

    private static float CheckLevel(float level)
    {
        if (level < 0 || float.IsNaN(level))
        {
            throw new ArgumentOutOfRangeException(nameof(level), "A level cannot be negative.");
        }
        return level;
    }
}

/// <summary>
/// A port that plays a WAV file.
/// </summary>
public class AudioMediaPlayer : AudioMedia
{
    private string filePath;

    /// <summary>
    /// Opens the file to play; throws FileNotFoundException if it does not exist.
    /// </summary>
    public void createPlayer(string file_name)
    {
        if (string.IsNullOrEmpty(file_name))
        {
            throw new ArgumentException("A file name is needed.", nameof(file_name));
        }
        if (!File.Exists(file_name))
        {
            throw new FileNotFoundException("The file to play does not exist.", file_name);
        }
        if (filePath != null)
        {
            throw new InvalidOperationException("The player already has a file.");
        }
        filePath = Path.GetFullPath(file_name);
    }

    public override void Dispose()
    {
        filePath = null;
        base.Dispose();
    }
}
