// Stand-in for WPFMediaKit (DirectShow video controls for WPF). Not the real library: the player
// behind VideoCaptureElement holds the device and the frame size, and no frame arrives here.

using DirectShowLib;

namespace WPFMediaKit.DirectShow.MediaPlayers
{
    /// <summary>
    /// Captures video from one device. The frame size is known only once a frame has arrived, so
    /// it goes back to 0 whenever the device changes.
    /// </summary>
    public class VideoCapturePlayer
    {
        private DsDevice device;

        public DsDevice VideoCaptureDevice
        {
            get
            {
                return device;
            }
            set
            {
                device = value;
                NaturalVideoWidth = 0;
                NaturalVideoHeight = 0;
            }
        }

        public int NaturalVideoWidth { get; private set; }

        public int NaturalVideoHeight { get; private set; }
    }
}
