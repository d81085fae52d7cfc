// Stand-in for the NativeUsbLib library, which is not in the repository. The real one reads the
// Windows USB device tree; with no USB stack to read, this bus lists no controllers.
using System.Collections.Generic;

namespace NativeUsbLib
{
    public class UsbBus
    {
        public List<UsbController> Controller { get; } = new List<UsbController>();

        public void Refresh()
        {
            Controller.Clear();
        }
    }

    public class UsbController
    {
        public string DeviceDescription { get; }
        public List<Device> Hubs { get; } = new List<Device>();
    }

    public class Device
    {
        public int AdapterNumber { get; }
        public bool IsConnected { get; }
        public string DeviceDescription { get; }
    }

    public class UsbHub : Device
    {
        public bool IsRootHub { get; }
        public string DevicePath { get; }
        public List<Device> Devices { get; } = new List<Device>();
    }
}
