/*
 * Runs one of two docking-hardware jobs chosen by command-line switch, records the outcome as
 * values under a registry key in HKLM, then shuts the application down. With chkdev it walks the
 * USB tree into listUSBDevice and queries WMI for signed drivers and PnP entities. It then grades
 * six hub or chip entries as 0 present, 1 missing or 2 present with a device error, writing each
 * value plus a seven-character Total string. With hwrest it reads a status byte through the
 * WMI/ACPI library, sets its top bit, writes it back and records success in HWReset.
 */
using Microsoft.Win32;
using MSIWMIACPI2;
using NamedPipeClientLib;
using NativeUsbLib;
using NB_Support;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime;

namespace norvaTro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One flattened node of the USB tree, where only the fields that match deviceType are
        /// filled. hubDevicePath is set only for root and other hubs, and devicePortNumber only for
        /// non-root hubs and devices.
        /// </summary>
        private struct sDeviceDetail
        {
            public UsbController usbController;
            public UsbHub usbHub;
            public Device device;

            public DeviceTyp deviceType;
            public int devicePortNumber;
            public bool deviceIsConnected;
            public string deviceDescription;
            public string hubDevicePath;
        }

        /// <summary>
        /// Kind of node stored in sDeviceDetail. The scan methods assign Controller, RootHub, Hub
        /// or Device to every node they add.
        /// </summary>
        public enum DeviceTyp
        {
            Unknown, Controller,
            RootHub, Hub,
            Device
        }

        /// <summary>
        /// Row of Win32_PnPSignedDriver whose HardWareID has any &amp;REV or &amp;SUBSYS tail cut
        /// off by GetPnPSignedDriverList.
        /// </summary>
        private class PnPSignedDriver
        {
            public string DeviceName { get; set; }
            public string HardWareID { get; set; }
        }

        /// <summary>
        /// Row of Win32_PnPEntity. A ConfigManagerErrorCode other than 0 makes ChkDev record status
        /// 2 for the matching entry.
        /// </summary>
        private class Win32PnPEntity
        {
            public uint ConfigManagerErrorCode { get; set; }
            public string PNPDeviceID { get; set; }
        }
        private readonly LogWriter LogToFile = LogWriter.GlobalInstance;
        /// <summary>
        /// Replaced by a fresh WMI result on every ChkDev call rather than accumulated.
        /// </summary>
        private List<PnPSignedDriver> listDeviceManager = new List<PnPSignedDriver>();
        private string[] m_saArgus;
        private UsbBus m_usbBus = new UsbBus();
        /// <summary>
        /// Filled by ScanController, ScanHub and ScanDevice with parents before children. Cleared
        /// at the start of ChkDev so repeated runs do not duplicate nodes.
        /// </summary>
        private List<sDeviceDetail> listUSBDevice = new List<sDeviceDetail>();
        private List<Win32PnPEntity> listWin32PnPEntity = new List<Win32PnPEntity>();

        /// <summary>
        /// Keeps the named mutex from IsAlreadyRunning referenced, so its handle stays open while
        /// the process runs.
        /// </summary>
        private static Mutex mutex;  // Process mutex

        /// <summary>
        /// Set in the constructor; HWRest calls it without a null check.
        /// </summary>
        WmiAcpiLib2 _wmiAcpiLib = null;

        public MainWindow()
        {
            // Create Log file
            LogToFile.WriteLine("==============================================================");
            LogToFile.WriteLine("Initializing of norvaTro.");

            InitializeComponent();

            // Element 0 of GetCommandLineArgs is the program path, and MainWindow_Loaded searches
            // every element, including it, for the switches.
            m_saArgus = Environment.GetCommandLineArgs();

            // The switch handling is deferred to the Loaded event, so the constructor only sets up
            // state.
            this.Loaded += MainWindow_Loaded;

            NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);

            // Created once here and used by HWRest. The log line only notes a reported major
            // version of 2 or higher.
            _wmiAcpiLib = new WmiAcpiLib2();

            if (_wmiAcpiLib.WmiMajorVersion >= 2)
            {
                LogToFile.WriteLine("Support WMI2.0.");
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {


            // Each argument gets a case-sensitive substring test, and chkdev is tested first, so a
            // command line with both switches runs only ChkDev. With neither switch the window
            // stays open and nothing is done.
            if (m_saArgus.Any(x => x.Contains("chkdev")))
            {
                LogToFile.WriteLine("ChkDev()");
                ChkDev();
                EndThisInstance();
                return;
            }

            if (m_saArgus.Any(x => x.Contains("hwrest")))
            {
                LogToFile.WriteLine("HWRest().");
                HWRest();
                EndThisInstance();
                return;
            }

        }

        private void HWRest()
        {
            // Ask EC to Hard Reboot All HW device (DP/USB-TypeA/USB-TypeC/H57/H11/EL)
            int ret = 1;

            // RegistPath 
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MIVOLIX DIRECT\LoggingApplication", true);
            // The key is created when absent, so the result below always has a place to be
            // written.
            if (regKey == null)
            {
                regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MIVOLIX DIRECT\LoggingApplication");
            }

            try
            {
                // Set Docking reset bit
                byte cmd = 0x2E;
                // One input byte, left at 0, goes with the Get_Data request.
                byte[] data = new byte[1];
                // Stays 1 if every read fails, so the byte written below would then be 0x81.
                int dockingData = 1;

                // Up to nine read attempts, with i running from 1 to 9. The first success ends the
                // loop and takes response[1] as the current status byte.
                for (int i = 1; i < 10; i++)
                {
                    byte[] response;

                    if (_wmiAcpiLib.ExecuteWmiMethod(WmiAcpiLib2.Methods.Get_Data, cmd, data, out response))
                    {
                        dockingData = Convert.ToInt32(response[1]);
                        LogToFile.WriteLine(String.Format("The Docking Status data= {0}", dockingData));
                        break;
                    }
                }

                // The 8th Bit for reset all HW Dock is set to 1
                dockingData |= 0x80;
                // Example: a read value of 0x05 becomes 0x85, keeping the other bits as read.
                data = new byte[1];
                data[0] = Convert.ToByte(dockingData);

                // Set setting data to EC
                for (int i = 1; i < 10; i++)
                {
                    byte[] response;
                    // Up to nine write attempts; ret becomes 0 only when one of them reports
                    // success.
                    if (_wmiAcpiLib.ExecuteWmiMethod(WmiAcpiLib2.Methods.Set_Data, cmd, data, out response))
                    {
                        ret = 0;
                        LogToFile.WriteLine(String.Format("Set data success.{0}", data[0]));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception leaves ret at 1, including an index error from a response shorter
                // than two bytes.
                LogToFile.WriteLine("Exception message = " + e.Message);
            }

            // HWReset is 0 after a confirmed write, and 1 after failed attempts or an exception.
            if (ret == 0)
            {
                regKey.SetValue("HWReset", 0, RegistryValueKind.DWord);
            }
            else
            {
                regKey.SetValue("HWReset", 1, RegistryValueKind.DWord);
            }
            regKey.Close();

            LogToFile.WriteLine("End of HWRest().");
        }


        private void ChkDev()
        {
            string result = "";
            if (listUSBDevice != null && listUSBDevice.Count > 0)
            {
                // Cleared before rescanning so repeated calls do not append a second copy of the
                // tree.
                listUSBDevice.Clear();
            }
            m_usbBus.Refresh();
            foreach (UsbController controller in m_usbBus.Controller)
            {
                ScanController(controller);
            }

            if (listDeviceManager != null && listDeviceManager.Count > 0)
            {
                listDeviceManager.Clear();
            }
            // Both WMI lists are rebuilt from scratch. After a WMI error they come back empty or
            // partly filled, and the checks below then grade the affected entries as missing.
            listDeviceManager = GetPnPSignedDriverList();

            if (listWin32PnPEntity != null && listWin32PnPEntity.Count > 0)
            {
                listWin32PnPEntity.Clear();
            }

            listWin32PnPEntity = GetWin32PnPEntityList();

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MIVOLIX DIRECT\LoggingApplication", true);
            if (regKey == null)
            {
                regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MIVOLIX DIRECT\LoggingApplication");
            }

            // Seven slots are joined into Total: 0 ParentHUB, 1 ChildHub, 2 GChildHub, 3 Comic, 4
            // LANic, 5 HDMIic. Slot 6 is never set and stays 0.
            string[] dockingStatus = { "0", "0", "0", "0", "0", "0", "0" };
            int index = 0;

            // 上级Hub
            if (!listUSBDevice.Exists(x => x.hubDevicePath != null ? x.hubDevicePath.Contains("VID_174C") && x.hubDevicePath.Contains("PID_3074#5") : false))
            {
                // Reached when no scanned hub path contains both VID_174C and PID_3074#5.
                // Controllers and plain devices have a null hubDevicePath and never match.
                if (regKey != null)
                {
                    regKey.SetValue("ParentHUB", 1, RegistryValueKind.DWord);
                    dockingStatus[0] = "1";
                }
            }
            else
            {//2) 如果设备存在，
                if (regKey != null)
                {
                    regKey.SetValue("ParentHUB", 0, RegistryValueKind.DWord);
                    dockingStatus[0] = "0";
                }
                // The same hub is looked up in the WMI list, where the instance suffix follows a
                // backslash rather than the # of the device path. Only the first match is graded,
                // and a missing entry is only logged, leaving status 0.
                index = listWin32PnPEntity.FindIndex(x => x.PNPDeviceID.Contains("VID_174C") && x.PNPDeviceID.Contains(@"PID_3074\5"));
                if (index == -1) { LogToFile.WriteLine(@"listWin32PnPEntity can't find VID_174C PID_3074#5."); }
                else if (listWin32PnPEntity[index].ConfigManagerErrorCode != 0 && regKey != null)
                {
                    LogToFile.WriteLine(String.Format(@"listWin32PnPEntity ParentHub ConfigManagerErrorCode: {0}", listWin32PnPEntity[index].ConfigManagerErrorCode));
                    if (regKey != null)
                    {
                        // Replaces the 0 already written with 2 when a device problem code is
                        // reported for this hub.
                        regKey.SetValue("ParentHUB", 2, RegistryValueKind.DWord);
                        dockingStatus[0] = "2";
                    }
                }
            }

            //下级hub
            if (!listUSBDevice.Exists(x => x.hubDevicePath != null ? x.hubDevicePath.Contains("VID_174C") && x.hubDevicePath.Contains("PID_3074#6") : false))
            {
                // Same three-way grading as the parent hub, for instance 6 of VID_174C/PID_3074,
                // stored as ChildHub in slot 1.
                if (regKey != null)
                {
                    regKey.SetValue("ChildHub", 1, RegistryValueKind.DWord);
                    dockingStatus[1] = "1";
                }
            }
            else
            {
                if (regKey != null)
                {
                    regKey.SetValue("ChildHub", 0, RegistryValueKind.DWord);
                    dockingStatus[1] = "0";
                }

                index = listWin32PnPEntity.FindIndex(x => x.PNPDeviceID.Contains("VID_174C") && x.PNPDeviceID.Contains(@"PID_3074\6"));
                if (index == -1) { LogToFile.WriteLine(@"listWin32PnPEntity can't find VID_174C PID_3074#6."); }
                else if (listWin32PnPEntity[index].ConfigManagerErrorCode != 0 && regKey != null)
                {
                    LogToFile.WriteLine(String.Format(@"listWin32PnPEntity ChildHub ConfigManagerErrorCode: {0}", listWin32PnPEntity[index].ConfigManagerErrorCode));
                    if (regKey != null)
                    {
                        regKey.SetValue("ChildHub", 2, RegistryValueKind.DWord);
                        dockingStatus[1] = "2";
                    }
                }
            }

            //Gen3下级hub
            if (!listUSBDevice.Exists(x => x.hubDevicePath != null ? x.hubDevicePath.Contains("VID_174C") && x.hubDevicePath.Contains("PID_3074#7") : false))
            {
                // Same grading for instance 7, stored as GChildHub in slot 2.
                if (regKey != null)
                {
                    regKey.SetValue("GChildHub", 1, RegistryValueKind.DWord);
                    dockingStatus[2] = "1";
                }
            }
            else
            {
                if (regKey != null)
                {
                    regKey.SetValue("GChildHub", 0, RegistryValueKind.DWord);
                    dockingStatus[2] = "0";
                }
                index = listWin32PnPEntity.FindIndex(x => x.PNPDeviceID.Contains("VID_174C") && x.PNPDeviceID.Contains(@"PID_3074\7"));
                if (index == -1) { LogToFile.WriteLine(@"listWin32PnPEntity can't find VID_174C PID_3074#7."); }
                else if (listWin32PnPEntity[index].ConfigManagerErrorCode != 0 && regKey != null)
                {
                    LogToFile.WriteLine(String.Format(@"listWin32PnPEntity GCHildHub ConfigManagerErrorCode: {0}", listWin32PnPEntity[index].ConfigManagerErrorCode));
                    if (regKey != null)
                    {
                        regKey.SetValue("GChildHub", 2, RegistryValueKind.DWord);
                        dockingStatus[2] = "2";
                    }
                }
            }

            // LAN IC
            index = listDeviceManager.FindIndex(x => x.HardWareID.Contains("VID_0BDA") && x.HardWareID.Contains("PID_8153"));
            // Both searches use the same predicate, so they are -1 together. Presence here comes
            // from the signed-driver list, not from the USB tree.
            int lastIndex = listDeviceManager.FindLastIndex(x => x.HardWareID.Contains("VID_0BDA") && x.HardWareID.Contains("PID_8153"));


            if (index == -1 || lastIndex == -1)
            {
                if (regKey != null)
                {
                    regKey.SetValue("LANic", 1, RegistryValueKind.DWord);
                    dockingStatus[4] = "1";
                }
            }
            else
            {
                if (regKey != null)
                {
                    regKey.SetValue("LANic", 0, RegistryValueKind.DWord);
                    dockingStatus[4] = "0";
                }

                //增加对listWin32PnPEntity 中的LAN IC的查找，有可能LAN IC 不唯一(发生在G1)
                List<Win32PnPEntity> lanic;
                // Every matching PnP entity is checked, since more than one may exist. Any one
                // with a nonzero error code sets LANic to 2, and later clean entries do not lower
                // it back.
                lanic = listWin32PnPEntity.FindAll(x => x.PNPDeviceID.Contains("VID_0BDA") && x.PNPDeviceID.Contains("PID_8153"));
                if (lanic != null)
                {
                    for (int i = 0; i < lanic.Count; i++)
                    {
                        LogToFile.WriteLine(String.Format(@"LAN IC ConfigManagerErrorCode: {0}", lanic[i].ConfigManagerErrorCode));
                        if (lanic[i].ConfigManagerErrorCode != 0 && regKey != null)
                        {
                            LogToFile.WriteLine(String.Format(@"listWin32PnPEntity LANIC ConfigManagerErrorCode: {0}", lanic[i].ConfigManagerErrorCode));
                            if (regKey != null)
                            {
                                regKey.SetValue("LANic", 2, RegistryValueKind.DWord);
                                dockingStatus[4] = "2";
                            }
                        }
                    }
                }
            }

            // HDMI IC
            if (!listDeviceManager.Exists(x => x.HardWareID.Contains("VID_17E9") && x.HardWareID.Contains("PID_4307")))
            {
                // A chip missing from the signed-driver list gives HDMIic 1. Otherwise only the
                // first matching PnP entity is graded.
                if (regKey != null)
                {
                    regKey.SetValue("HDMIic", 1, RegistryValueKind.DWord);
                    dockingStatus[5] = "1";
                }
            }
            else
            {
                if (regKey != null)
                {
                    regKey.SetValue("HDMIic", 0, RegistryValueKind.DWord);
                    dockingStatus[5] = "0";
                }

                index = listWin32PnPEntity.FindIndex(x => x.PNPDeviceID.Contains("VID_17E9") && x.PNPDeviceID.Contains("PID_4307"));
                if (index == -1)
                {
                    LogToFile.WriteLine(@"listWin32PnPEntity can't find VID_17E9 PID_4307.");
                }
                else if (listWin32PnPEntity[index].ConfigManagerErrorCode != 0 && regKey != null)
                {
                    LogToFile.WriteLine(String.Format(@"listWin32PnPEntity HDMIIC ConfigManagerErrorCode: {0}", listWin32PnPEntity[index].ConfigManagerErrorCode));
                    if (regKey != null)
                    {
                        regKey.SetValue("HDMIic", 2, RegistryValueKind.DWord);
                        dockingStatus[5] = "2";
                    }
                }
            }

            // COM IC
            List<PnPSignedDriver> comic;
            // Matched by VEN_/DEV_ parts; an empty match list gives Comic 1.
            comic = listDeviceManager.FindAll(x => x.HardWareID.Contains("VEN_13A8") && x.HardWareID.Contains("DEV_0354"));
            if (comic != null)
            {
                if (comic.Count == 0)
                {
                    LogToFile.WriteLine("Can't find Com IC VEN_13A8 DEV_0354.");
                    if (regKey != null)
                    {
                        regKey.SetValue("Comic", 1, RegistryValueKind.DWord);
                        dockingStatus[3] = "1";
                    }
                }
                else
                {
                    if (regKey != null)
                    {
                        regKey.SetValue("Comic", 0, RegistryValueKind.DWord);
                        dockingStatus[3] = "0";
                    }

                    List<Win32PnPEntity> comic1;
                    // As with LANic, every matching entity is checked, and any nonzero error code
                    // sets Comic to 2.
                    comic1 = listWin32PnPEntity.FindAll(x => x.PNPDeviceID.Contains("VEN_13A8") && x.PNPDeviceID.Contains("DEV_0354"));
                    if (comic1 != null)
                    {
                        for (int i = 0; i < comic1.Count; i++)
                        {
                            LogToFile.WriteLine(String.Format(@"Com IC ConfigManagerErrorCode: {0}", comic1[i].ConfigManagerErrorCode));
                            if (comic1[i].ConfigManagerErrorCode != 0 && regKey != null)
                            {
                                LogToFile.WriteLine(String.Format(@"listWin32PnPEntity COMIC ConfigManagerErrorCode: {0}", comic1[i].ConfigManagerErrorCode));
                                regKey.SetValue("Comic", 2, RegistryValueKind.DWord);
                                dockingStatus[3] = "2";
                            }
                        }
                    }

                }
            }
            else
            {
                LogToFile.WriteLine("Can't find Com IC VEN_13A8 DEV_0354.");
                if (regKey != null)
                {
                    regKey.SetValue("Comic", 1, RegistryValueKind.DWord);
                    dockingStatus[3] = "1";
                }
            }
            // Concatenates the slots in index order. For example, a missing parent hub and a LAN
            // chip with an error give 1000200.
            for(int i = 0; i < dockingStatus.Length; i++)
            {
                result += dockingStatus[i];
            }

            
            if (regKey != null)
            {
                LogToFile.WriteLine("Total array: " + result);
                // Total is stored as a string beside the DWORD entries, and the key is closed only
                // here, after all writes.
                regKey.SetValue("Total", result, RegistryValueKind.String);
                regKey.Close();
            }
            LogToFile.WriteLine("End of ChkDev().");
        }
        /// <summary>
        /// Writes the closing banner, closes the window and then ends the application, so each
        /// switch run is a single pass.
        /// </summary>
        private void EndThisInstance()
        {
            LogToFile.WriteLine("End of norvaTro.");
            LogToFile.WriteLine("==============================================================");

            Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Detects another running copy through a machine-wide named mutex, Global\ plus the
        /// executable's file name. If this call created the mutex, ownership is released at once
        /// while the static field keeps it alive. True is returned only when the mutex already
        /// existed.
        /// </summary>
        private static bool IsAlreadyRunning
        {
            get
            {
                string strLoc = Assembly.GetExecutingAssembly().Location;
                FileSystemInfo fileInfo = new FileInfo(strLoc);
                string sExeName = fileInfo.Name;

                bool bCreatedNew;

                mutex = new Mutex(true, "Global\\" + sExeName, out bCreatedNew);
                if (bCreatedNew)
                    mutex.ReleaseMutex();

                return !bCreatedNew;
            }
        }

        /// <summary>
        /// Adds the controller node, then walks each of its hubs. With ScanHub and ScanDevice this
        /// yields a depth-first list with parents first. A null controller is only logged.
        /// </summary>
        void ScanController(UsbController controller)
        {
            if (controller != null)
            {
                var dev = new sDeviceDetail();
                dev.usbController = controller;
                dev.deviceType = DeviceTyp.Controller;
                dev.deviceDescription = controller.DeviceDescription;
                listUSBDevice.Add(dev);

                foreach (var hub in controller.Hubs)
                {
                    // Each hub is cast with as, so anything that is not a UsbHub arrives as null
                    // and is logged by ScanHub.
                    ScanHub(hub as UsbHub);
                }
            }
            else
            {
                LogToFile.WriteLine("Controller  = null.");
            }
        }

        void ScanHub(UsbHub hub)
        {
            if (hub != null)
            {
                sDeviceDetail dev = new sDeviceDetail();
                //二个判断确定了hub作为根hub,和非根hub，这边的逻辑是depth使用的逻辑
                if (hub.IsRootHub)
                {
                    dev.usbHub = hub;
                    dev.deviceType = DeviceTyp.RootHub;
                    dev.deviceDescription = hub.DeviceDescription;
                    dev.hubDevicePath = hub.DevicePath;
                }
                else
                {
                    dev.usbHub = hub;
                    dev.deviceType = DeviceTyp.Hub;
                    dev.deviceDescription = hub.DeviceDescription;
                    dev.devicePortNumber = hub.AdapterNumber;
                    dev.deviceIsConnected = true;
                    dev.hubDevicePath = hub.DevicePath;
                }
                listUSBDevice.Add(dev);

                // Child devices are scanned right after their hub is added, keeping the
                // parent-before-child order.
                foreach (var subDev in hub.Devices)
                {
                    ScanDevice(subDev);
                }
            }
            else
            {
                LogToFile.WriteLine("Hub  = null.");
            }
        }

        void ScanDevice(Device device)
        {
            if (device != null)
            {
                // A device that is itself a hub goes back to ScanHub. This is how nested hubs,
                // such as the docking hubs ChkDev looks for, get their hubDevicePath recorded.
                if (device is UsbHub)
                {
                    ScanHub((UsbHub)device);
                }
                else
                {
                    sDeviceDetail dev = new sDeviceDetail();
                    dev.device = device;
                    dev.deviceType = DeviceTyp.Device;
                    dev.devicePortNumber = device.AdapterNumber;
                    if (device.IsConnected)
                    {
                        dev.deviceIsConnected = true;
                        dev.deviceDescription = device.DeviceDescription;
                    }
                    else
                    {
                        // Empty ports are still listed, with a placeholder description and
                        // deviceIsConnected false.
                        dev.deviceDescription = " NoDeviceConnected";
                        dev.deviceIsConnected = false;
                    }
                    listUSBDevice.Add(dev);
                }
            }
            else
            {
                LogToFile.WriteLine("Device = null.");
            }
        }

        /// <summary>
        /// Builds a WQL query over Win32_PnPSignedDriver. An optional LIKE '%...%' filter is added,
        /// with backslashes doubled and single quotes escaped.
        /// </summary>
        private List<PnPSignedDriver> GetPnPSignedDriverList(string hardwardID = "")
        {
            List<PnPSignedDriver> driverList = new List<PnPSignedDriver>();

            string column = "DeviceName, HardWareID";
            string queryString = "SELECT " + column + " FROM Win32_PnPSignedDriver";

            if (!string.IsNullOrEmpty(hardwardID))
            {
                queryString += " WHERE HardWareID LIKE '%" + hardwardID.Replace("\\", "\\\\").Replace("'", "\\'") + "%'";
            }

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", queryString))
                using (ManagementObjectCollection driverCollection = searcher.Get())
                {
                    foreach (ManagementObject driver in driverCollection)
                    {
                        PnPSignedDriver info = new PnPSignedDriver()
                        {
                            DeviceName = Convert.ToString(driver["DeviceName"]),
                            HardWareID = Convert.ToString(driver["HardWareID"])
                        };
                        // Convert.ToString turns a missing value into an empty string, so
                        // HardWareID is never null. Trimming makes IDs compare by vendor and
                        // device only: PCI\VEN_13A8&DEV_0354&SUBSYS_X&REV_Y becomes
                        // PCI\VEN_13A8&DEV_0354. A match at position 0 is not cut.
                        int i = info.HardWareID.IgnoreCaseIndexOf(@"&REV");
                        if (i > 0) info.HardWareID = info.HardWareID.Substring(0, i);

                        i = info.HardWareID.IgnoreCaseIndexOf(@"&SUBSYS");
                        if (i > 0) info.HardWareID = info.HardWareID.Substring(0, i);

                        // Drivers without a device name are left out of the result.
                        if (!string.IsNullOrEmpty(info.DeviceName)) driverList.Add(info);
                    }
                }
            }
            catch (ManagementException ignore) { }

            // Only ManagementException is caught, so this returns the rows read before such an
            // error.
            return driverList;
        }

        /// <summary>
        /// Same query and trimming pattern as GetPnPSignedDriverList, over Win32_PnPEntity. A
        /// missing error code converts to 0, which ChkDev reads as no device problem.
        /// </summary>
        private List<Win32PnPEntity> GetWin32PnPEntityList(string pnpdeviceID = "")
        {
            List<Win32PnPEntity> driverList = new List<Win32PnPEntity>();

            string column = "ConfigManagerErrorCode, PNPDeviceID";
            string queryString = "SELECT " + column + " FROM Win32_PnPEntity";

            if (!string.IsNullOrEmpty(pnpdeviceID))
            {
                queryString += " WHERE PNPDeviceID LIKE '%" + pnpdeviceID.Replace("\\", "\\\\").Replace("'", "\\'") + "%'";
            }

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", queryString))
                using (ManagementObjectCollection driverCollection = searcher.Get())
                {
                    foreach (ManagementObject driver in driverCollection)
                    {
                        Win32PnPEntity info = new Win32PnPEntity()
                        {
                            ConfigManagerErrorCode = Convert.ToUInt32(driver["ConfigManagerErrorCode"]),
                            PNPDeviceID = Convert.ToString(driver["PNPDeviceID"])
                        };

                        int i = info.PNPDeviceID.IgnoreCaseIndexOf(@"&REV");
                        if (i > 0) info.PNPDeviceID = info.PNPDeviceID.Substring(0, i);

                        i = info.PNPDeviceID.IgnoreCaseIndexOf(@"&SUBSYS");
                        if (i > 0) info.PNPDeviceID = info.PNPDeviceID.Substring(0, i);

                        // Rows with an empty device ID are dropped before ChkDev searches them.
                        if (!string.IsNullOrEmpty(info.PNPDeviceID)) driverList.Add(info);
                    }
                }
            }
            catch (ManagementException ignore) { }

            return driverList;
        }

        /// <summary>
        /// Counts instances of WmiMonitorConnectionParams in root\WMI. Any error is logged, and the
        /// count reached so far is returned.
        /// </summary>
        private int GetMonitorCount()
        {
            int count = 0;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorConnectionParams"))
                using (ManagementObjectCollection driverCollection = searcher.Get())
                {
                    foreach (ManagementObject driver in driverCollection)
                    {
                        count++;
                    }
                }
            }
            catch (Exception e)
            {
                LogToFile.WriteLine(e.Message);
            }

            return count;
        }
    }
}
