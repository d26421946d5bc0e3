// Stand-in for DirectShowLib (.NET binding of DirectShow). Not the real library: a device here is
// only its name, as no DirectShow device enumeration exists.

namespace DirectShowLib
{
    /// <summary>
    /// A capture device, such as a camera.
    /// </summary>
    public class DsDevice
    {
        public DsDevice(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The device's friendly name, as shown to the user.
        /// </summary>
        public string Name { get; }
    }
}
