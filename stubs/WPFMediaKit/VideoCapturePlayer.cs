// Stand-in for WPFMediaKit (DirectShow video controls for WPF). Not the real library: RalriRix
// names this namespace in a using and calls nothing in it.

namespace WPFMediaKit.DirectShow.MediaPlayers
{
    /// <summary>
    /// Captures video from one device.
    /// </summary>
    public class VideoCapturePlayer
    {
    }
}
