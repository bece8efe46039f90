/*
 * Wraps a native tank-gauge library ("pielibs") for one gauge on a serial port. The serial
 * constructor builds a device-info record, maps the protocol to a brand code, and opens the port
 * through PIEUtilities. It then hands the record to StartTankMonitor on its own thread. The report
 * methods are thin pass-throughs to the same library, keyed by a caller-supplied id_token. If the
 * protocol is unsupported or the port does not open, no thread starts and the object does nothing
 * further.
 */
using System.Runtime.InteropServices;
using System.Management;
using System.Threading;
using System;

namespace TelroLia
{
    //***************************************************************************
    //***************************************************************************

    public class ATGChannel
    {
        //***************************************************************************
        //***************************************************************************

        const int ATG_DEVICE_BASE = 100;

        //***************************************************************************
        //***************************************************************************

        const int ATG_MODEL_NONE = ATG_DEVICE_BASE + 0;

        //***************************************************************************
        //***************************************************************************

        const int ATG_TLS_250 = ATG_DEVICE_BASE + 1;
        /// <summary>
        /// Brand codes are offsets from ATG_DEVICE_BASE, so TLS_250 is 101 and TLS_350 is 102; the
        /// constructor copies one of them into dev_brand.
        /// </summary>
        const int ATG_TLS_350 = ATG_DEVICE_BASE + 2;

        //***************************************************************************
        //***************************************************************************

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct ATG_DEVICE_INFO_t
        {
            /// <summary>
            /// Each field is marshalled as a 4-byte int in declaration order, so this order has to
            /// match the native record layout.
            /// </summary>
            [MarshalAs(UnmanagedType.I4)]
            public int ATGSales;
            [MarshalAs(UnmanagedType.I4)]
            public int dev_type;
            [MarshalAs(UnmanagedType.I4)]
            public int dev_brand;
            [MarshalAs(UnmanagedType.I4)]
            public int com_port_handle;
        }

        //***************************************************************************
        //***************************************************************************

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct ATG_report_struct
        {
            [MarshalAs(UnmanagedType.I4)]
            public int TankNum;
            [MarshalAs(UnmanagedType.I4)]
            public int report_status;
            [MarshalAs(UnmanagedType.I4)]
            public int monitor_type;
            /// <summary>
            /// ByValArray with I1 stores each char as one byte inline in the struct, making a
            /// fixed-size block (1000, 1000, 200 and 5000 bytes) that the native side fills.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 1000)]
            public char[] inventory_report;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 1000)]
            public char[] alarm_report;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 200)]
            public char[] leak_report;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.I1, SizeConst = 5000)]
            public char[] delivery_report;
        }

        //***************************************************************************
        //***************************************************************************

        Thread ATGThread = null;
        /// <summary>
        /// Set to true just before the monitor thread starts.
        /// </summary>
        bool ATGThreadEnabled = false;

        //***************************************************************************
        //***************************************************************************

        [DllImport("pielibs", CallingConvention = CallingConvention.Cdecl)]
        static extern void StartTankMonitor(ATG_DEVICE_INFO_t Ptr);

        /// <summary>
        /// The start, status and return calls all take an id_token, so a caller passes the same
        /// token to tie them together.
        /// </summary>
        [DllImport("pielibs", CallingConvention = CallingConvention.Cdecl)]
        static extern int ATG_StartReport(int TankNum, uint id_token);

        [DllImport("pielibs", CallingConvention = CallingConvention.Cdecl)]
        static extern int ATG_ReportStatus(uint id_token);

        [DllImport("pielibs", CallingConvention = CallingConvention.Cdecl)]
        static extern int ATG_ReturnReport(ref ATG_report_struct Ptr, uint id_token);

        //***************************************************************************
        //***************************************************************************

        public ATGChannel(string portname, int baud, char parity, int databits, int stopbits, General.ATGProtocols protocoltype)
        {
            // Start by filling in the info structure used to init pie_libs...

            ATG_DEVICE_INFO_t info = new ATG_DEVICE_INFO_t();

            // ATGSales is always set to 1 for this serial-port path.
            info.ATGSales = 1;

            // The protocol decides dev_brand. For example, VR350 gives 100 + 2 = 102.
            switch (protocoltype)
            {
                case General.ATGProtocols.VR250:
                    info.dev_brand = ATG_TLS_250;
                    break;
                case General.ATGProtocols.VR350:
                    info.dev_brand = ATG_TLS_350;
                    break;
                // Any other protocol leaves the constructor early, so no port is opened and no
                // thread starts.
                default:
                    return;
            }

            // Values below 1 are treated as a failed open. In that case the constructor returns
            // and no monitor thread is created.
            info.com_port_handle = PIEUtilities.GetCOMHandle(portname);
            if (info.com_port_handle < 1) return;       // Unable to open the comm port, bail...

            // Start main receive thread...

            StartATGThread(info);
        }

        //***************************************************************************
        //***************************************************************************

        public ATGChannel(string ipaddress, General.ATGProtocols protocoltype)
        {

        }

        //***************************************************************************
        //***************************************************************************

        void StartATGThread(ATG_DEVICE_INFO_t Ptr)
        {
            // ParameterizedThreadStart only takes an object, so the struct is boxed here and
            // unboxed in ATGThreadFunc.
            ATGThread = new Thread(new ParameterizedThreadStart(ATGThreadFunc));
            ATGThreadEnabled = true;
            // Threads are foreground by default, so this one keeps the process alive for as long
            // as StartTankMonitor runs.
            ATGThread.Start(Ptr);
        }

        //***************************************************************************
        //***************************************************************************

        void ATGThreadFunc(object _Ptr)
        {
            // The unbox only works because StartATGThread always passes an ATG_DEVICE_INFO_t.
            ATG_DEVICE_INFO_t Ptr = (ATG_DEVICE_INFO_t)_Ptr;

            try
            {
                // The struct is passed by value. The native call runs on this thread, and the
                // thread ends when the call returns.
                StartTankMonitor(Ptr);
            }
            catch (Exception ex)
            {
                // Managed exceptions from the native call are logged to fdserror.txt and then
                // swallowed, so the thread just ends and the channel object is not told.
                General.LogMsg("ATG Channel crash in pie_libs dependancy.  Error: " + ex.Message, "fdserror.txt");
            }
        }

        //***************************************************************************
        //***************************************************************************

        public int ATGStartReport(int TankNum, uint id_token)
        {
            // Returns the library's int result unchanged.
            return ATG_StartReport(TankNum, id_token);
        }

        //***************************************************************************
        //***************************************************************************

        public int ATGReportStatus(uint id_token)
        {
            // The status code is returned as-is, with no interpretation here.
            return ATG_ReportStatus(id_token);
        }

        //***************************************************************************
        //***************************************************************************

        public int ATGGetReport(ref ATG_report_struct Ptr, uint id_token)
        {
            // Passed by ref so the marshaller copies the native-filled report back into the
            // caller's struct. The int result is passed through unchanged.
            return ATG_ReturnReport(ref Ptr, id_token);
        }

        //***************************************************************************
        //***************************************************************************
    }
}
