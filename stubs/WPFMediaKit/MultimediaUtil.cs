// Stand-in for WPFMediaKit (DirectShow video controls for WPF). Not the real library: there is no
// DirectShow here, so no video input device is found.

using System;
using DirectShowLib;

namespace WPFMediaKit.DirectShow.Controls
{
    /// <summary>
    /// Finds multimedia devices.
    /// </summary>
    public static class MultimediaUtil
    {
        /// <summary>
        /// The video input devices (cameras). Without DirectShow the list is empty.
        /// </summary>
        public static DsDevice[] VideoInputDevices
        {
            get
            {
                return Array.Empty<DsDevice>();
            }
        }
    }
}
