// Stand-in for WPFMediaKit (DirectShow video controls for WPF). Not the real library: the element
// shows no picture, because no capture device delivers frames here.

using System.Windows.Controls;
using DirectShowLib;

namespace WPFMediaKit.DirectShow.Controls
{
    /// <summary>
    /// Shows the video of a capture device. It is an Image, so Stretch and rendering work as for
    /// any image; it stays empty while no frame has arrived.
    /// </summary>
    public class VideoCaptureElement : Image
    {
        /// <summary>
        /// The device to capture from, or null for none.
        /// </summary>
        public DsDevice VideoCaptureDevice { get; set; }

        /// <summary>
        /// The width of the captured frames in pixels; 0 while no frame has arrived.
        /// </summary>
        public int NaturalVideoWidth
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// The height of the captured frames in pixels; 0 while no frame has arrived.
        /// </summary>
        public int NaturalVideoHeight
        {
            get
            {
                return 0;
            }
        }
    }
}
