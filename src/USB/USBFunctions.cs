/*
 * Finds a USB HID device by vendor and product ID through the Windows SetupAPI and HID functions,
 * then reads and writes whole reports on it with synchronous file I/O. Find walks every present
 * HID interface, opens each device path and keeps the first handle whose attributes match, closing
 * the others. That handle is held in HIDHandle and used by Read and Write until TerminateUSBThread
 * closes it. Callers must run Find successfully before Read or Write, and close the handle before
 * calling Find again.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SCProgrammerDotNetHelpers.USB
{
    
    public class USBFunctions
    {
        /// <summary>
        /// Lays out fields sequentially to match the 16-byte Win32 GUID (4 + 2 + 2 + 8 bytes), and
        /// is handed to the native calls as a pointer to that layout.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class GUID
        {
            public int Data1 = 0;
            public short Data2 = 0;
            public short Data3 = 0;
            public byte Data41 = 0;
            public byte Data42 = 0;
            public byte Data43 = 0;
            public byte Data44 = 0;
            public byte Data45 = 0;
            public byte Data46 = 0;
            public byte Data47 = 0;
        }        
        
        //For DLL imports
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// Find resets this to the marshaled size before every enumeration call.
            /// </summary>
            public int cbSize; // DWORD size of the structure, in bytes
            public GUID InterfaceClassGuid; // GUID interface class.
            public int Flags = 0; //Flags describing the interface.
            public int Reserved = 0;// reserved for future use.
        }
        //For DLL imports
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private class HIDD_ATTRIBUTES
        {
            /// <summary>
            /// Find sets this to the marshaled size before HidD_GetAttributes fills the ID fields.
            /// </summary>
            public int Size; // DWORD size of the structure, in bytes
            public ushort VendorID = 0; // USHORT The device's vendor ID.
            public ushort ProductID = 0;// USHORT The device's product ID.
            public ushort VersionNumber = 0;// USHORT The device's version number.
        }
        /// <summary>
        /// These are the standard Win32 values for the SetupDiGetClassDevs filter flags and the
        /// CreateFile access, share and disposition arguments.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x2;
        private const uint DIGCF_DEVICEINTERFACE = 0x10;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x01;
        private const uint FILE_SHARE_WRITE = 0x02;
        private const int OPEN_EXISTING = 3;

        /// <summary>
        /// Overwritten by each device path Find opens; after a successful Find it refers to the
        /// matching device.
        /// </summary>
        private IntPtr HIDHandle;
        /// <summary>
        /// Updated only when Find matches a device.
        /// </summary>
        public ushort Version;
        public bool DeviceFound = false;

        //For DLL imports
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs")]
        private static extern IntPtr SetupDiGetClassDevs(GUID ClassGuid, string Enumerator, uint hwndParent, uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, uint DeviceInfoData, GUID InterfaceClassGuid, int MemberIndex, [In, Out] SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// This form passes 0 for the buffer and its size, which is used only to learn the required
        /// size.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, [In, Out] SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, int DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize, ref int RequiredSize, int DeviceInfoData);

        /// <summary>
        /// This form binds to the same entry point but takes a byte array, so the detail data can
        /// be read out as raw bytes.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", SetLastError = true)]
        private static extern int SetupDiGetDeviceInterfaceDetail2(IntPtr DeviceInfoSet, [In, Out] SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, [In, Out] byte[] DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize, ref int RequiredSize, int DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("hid.dll")]
        private static extern int HidD_GetAttributes(IntPtr HidDeviceObject, HIDD_ATTRIBUTES Attributes);

        [DllImport("hid.dll")]
        private static extern int HidD_GetHidGuid(GUID HidGuid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFile(
        string lpFileName,
        UInt32 dwDesiredAccess,
        UInt32 dwShareMode,
        UInt32 lpSecurityAttributes,
        UInt32 dwCreationDisposition,
        UInt32 dwFlagsAndAttributes,
        UInt32 hTemplateFile
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]        
        private static extern unsafe bool ReadFile(
        IntPtr hFile,
        void* lpBuffer,
        int nBytesToRead,
        int* nBytesRead,
        int overlapped
        );

        [DllImport("kernel32.dll", SetLastError = true)]        
        private static extern unsafe bool WriteFile(
        IntPtr hFile,
        void* lpBuffer,
        int nBytesToWrite,
        int* nBytesWritten,
        int overlapped
        );
        //Find target matching VID/PID
        public bool Find(ushort VID, ushort PID)
        {

            // Starts by clearing DeviceFound, so a failed search reports false even after an
            // earlier success.
            GUID gClass = new GUID();
            int status = 0;
            int getInterfaceIndex = 0;
            IntPtr deviceInfoSet = IntPtr.Zero;
            int bufferSize = 0;
            SP_DEVICE_INTERFACE_DATA spDevInterface = new SP_DEVICE_INTERFACE_DATA();
            spDevInterface.InterfaceClassGuid = new GUID();
            string devicePath = string.Empty;
            int requiredSize = 0;
            HIDD_ATTRIBUTES Attributes = new HIDD_ATTRIBUTES();
            byte[] detailData = null;
            DeviceFound = false;


            status = HidD_GetHidGuid(gClass);
            // Asks only for present devices exposing the HID interface class; the empty string
            // places no filter on the enumerator.
            deviceInfoSet = SetupDiGetClassDevs(gClass, devicePath, 0, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

            // Stops when enumeration fails because the index passed the last interface, or when a
            // device matches.
            do
            {
                spDevInterface.cbSize = Marshal.SizeOf(spDevInterface);
                status = SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, gClass, getInterfaceIndex, spDevInterface);
                if (status != 0)
                {
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, spDevInterface, 0, 0, ref bufferSize, 0);// Get buffer size
                    requiredSize = bufferSize;
                    detailData = new byte[bufferSize];
                    // Sets the leading size field of the detail structure: 8 in a 64-bit process,
                    // 5 in a 32-bit one.
                    detailData[0] = (byte)(IntPtr.Size == 8 ? 8 : 5); // cbSize of SP_DEVICE_INTERFACE_DETAIL_DATA

                    SetupDiGetDeviceInterfaceDetail2(deviceInfoSet, spDevInterface, detailData, requiredSize, ref bufferSize, 0);
                    String devPath = string.Empty;
                    System.Text.ASCIIEncoding encoder = new System.Text.ASCIIEncoding();
                    // The device path follows the 4-byte size field, so decoding starts at offset
                    // 4 and covers the rest of the returned size.
                    devPath = encoder.GetString(detailData, 4, bufferSize - 4);
                    // Opens with read and write access and shared read and write, so other handles
                    // to the device are not blocked.
                    HIDHandle = CreateFile(devPath, GENERIC_READ | GENERIC_WRITE, (FILE_SHARE_READ | FILE_SHARE_WRITE), 0, OPEN_EXISTING, 0, 0);
                    Attributes.Size = Marshal.SizeOf(Attributes);
                    HidD_GetAttributes(HIDHandle, Attributes);

                    // On a match the handle stays open for later use; otherwise it is closed
                    // before the next interface.
                    if (Attributes.ProductID == PID && Attributes.VendorID == VID)
                    {
                        Version = Attributes.VersionNumber;
                        DeviceFound = true;
                    }
                    else
                    {
                        CloseHandle(HIDHandle);
                    }

                }
                getInterfaceIndex++;
            } while ((status != 0) && (DeviceFound != true));
            // Frees the enumeration list; the matched handle in HIDHandle stays open.
            SetupDiDestroyDeviceInfoList(deviceInfoSet);
            return DeviceFound;
        }
      
        //Read one report from target
        public unsafe bool Read(byte[] buffer)
        {
            // Succeeds only when the call returns true and fills the whole buffer, which is nine
            // bytes for the MPC03 callers.
            int bytesRead = 0;
            bool status;
            fixed (byte* pBuffer = buffer)
            {
                status = ReadFile(HIDHandle, pBuffer, buffer.Length, &bytesRead, 0);
            }
            return (status && bytesRead == buffer.Length);
        }

        //Write one report to target
        public unsafe bool Write(byte[] buffer)
        {
            // Succeeds only when the call returns true and writes every byte of the buffer.
            int bytesWritten = 0;
            bool status;
            fixed (byte* pBuffer = buffer)
            {
                status = WriteFile(HIDHandle, pBuffer, buffer.Length, &bytesWritten, 0);
            }
            return (status && bytesWritten == buffer.Length);
        }

        public  void TerminateUSBThread()
        {            
            // Closes the handle opened by Find; Read and Write need a new Find afterwards.
            CloseHandle(HIDHandle);            
        }
    
    }
}
