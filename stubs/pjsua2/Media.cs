// Stand-in for pjsua2 (PJSIP's SWIG C# binding): media ports. Not the real library: no audio
// flows, so levels, connections and the player's file are taken and not kept.

using System;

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
    public static AudioMedia typecastFromMedia(Media media)
    {
        return (AudioMedia)media;
    }

    /// <summary>
    /// Sets the level of the audio this port sends.
    /// </summary>
    public void adjustTxLevel(float level)
    {
    }

    /// <summary>
    /// Sets the level of the audio this port receives.
    /// </summary>
    public void adjustRxLevel(float level)
    {
    }

    /// <summary>
    /// Starts sending this port's audio to sink.
    /// </summary>
    public void startTransmit(AudioMedia sink)
    {
    }

    /// <summary>
    /// Stops sending this port's audio to sink.
    /// </summary>
    public void stopTransmit(AudioMedia sink)
    {
    }
}

/// <summary>
/// A port that plays a WAV file.
/// </summary>
public class AudioMediaPlayer : AudioMedia
{
    /// <summary>
    /// Opens the file to play.
    /// </summary>
    public void createPlayer(string file_name)
    {
    }
}
