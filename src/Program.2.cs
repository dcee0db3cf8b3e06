namespace examples
{
    class Program
    {
        private const int ZBCR_FAIL = 0;
        private const int ZBCR_SUCCESS = 1;
        private const int ZBCR_WRITE_ERROR = -1;
        private const int ZBCR_READ_TIMEOUT = -2;
        private const int ZBCR_READ_ERROR = -3;
        private const int ZBCR_INIT_FAIL = -4;
        private const int ZBCR_DEVICE_NOT_FOUND = -5;
        private const int ZBCR_DEVICE_BUSY = -6;
        private const int ZBCR_ILLEGAL_REPLY = -7;
        private const int ZBCR_DEVICE_IO_FAILED = -8;
        private const int ZBCR_OUT_OF_SIZE = -9;
        private const int ZBCR_PARAM_POINT_NULL = -10;
        private const int ZBCR_PARAM_INVALID = -11;
        private const int ZBCR_IMAGE_SIZE_WRONG = -12;
        private const int ZBRC_FILE_NOT_FOUND = -13;
        private const int ZBCR_CRC_ERROR = -14;
        private const int ZBCR_BSP_ILLEGAL = -15;
        private const int ZBCR_OPEN_PER_DENIED = -30;


        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_Open(System.IntPtr pParam, CALL_BACK_DATA pfnReadData, uint userdata);

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_OutDataMode(uint mode);

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_Close();

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_StartScan();

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_StopScan();

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_ControlCmd(byte[] pInputBuffer, uint nBytesInInputBuffer, byte[] pOutputBuffer, uint nSizeOfOutputBuffer, ref uint pnBytesReturned);

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_SetupRead(byte[] pInputBuffer, uint nBytesInInputBuffer, byte[] pOutputBuffer, uint nSizeOfOutputBuffer, ref uint pnBytesReturned);

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_SetupWrite(byte[] pInputBuffer, uint nBytesInInputBuffer, byte[] pOutputBuffer, uint nSizeOfOutputBuffer, ref uint pnBytesReturned);

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_StatusRead(byte[] pInputBuffer, uint nBytesInInputBuffer, byte[] pOutputBuffer, uint nSizeOfOutputBuffer, ref uint pnBytesReturned);

        [System.Runtime.InteropServices.DllImport("ZBCR.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ZBCR_ReadDecode(uint ntimeOut, byte[] pOutputBuffer, uint nSizeOfOutputBuffer, ref uint pnBytesReturned);

        /// <summary>
        /// Pack = 4 puts baudRate at offset 4 after the 2-byte portNo, giving an 8-byte block; the
        /// native side must read the same layout.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
        public struct PortParam
        {
            public short portNo; //ComNo
            public uint baudRate;   //BaudRate
        }

        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate void CALL_BACK_DATA(System.IntPtr dataPtr, uint length, uint userdata);

        /// <summary>
        /// Invoked by the native library, which may be on a thread other than the one in Main, once
        /// per decoded barcode, with dataPtr pointing at length bytes that are valid only during
        /// this call.
        /// </summary>
        public static void ReadData(System.IntPtr dataPtr, uint length, uint userdata)
        {
            int l = (int)length;
            // One spare byte gives room for a trailing zero; with length 12 the array holds 13
            // bytes, and the decoded string is 13 characters long, its last one '\0'.
            byte[] data = new byte[l + 1];

            // Copies the bytes out before the callback returns; a length of 0 copies nothing and
            // prints only the zero byte.
            System.Runtime.InteropServices.Marshal.Copy(dataPtr, data, 0, l);
            data[l] = 0x00;

            //output string
            System.Console.WriteLine("Decode data length({0}):", l);
            // Bytes above 127 come out as '?' in ASCII decoding.
            string value = System.Text.Encoding.ASCII.GetString(data);
            System.Console.WriteLine(value);
        }

        static void Main(string[] args)
        {
            CALL_BACK_DATA func = new CALL_BACK_DATA(ReadData);

            PortParam portParam = new PortParam();
            // -1 is used as the port number for opening on the default port.
            portParam.portNo = -1;
            portParam.baudRate = 115200;
            System.IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(portParam));
            // Passing true frees any structure already at ptr first; PortParam holds only
            // blittable fields, so this is harmless on fresh memory, but if a reference field is
            // ever added, this call needs false.
            System.Runtime.InteropServices.Marshal.StructureToPtr(portParam, ptr, true);


            int ret = ZBCR_Open(ptr, func, 0);
            // The native library is given the parameter block only for the duration of ZBCR_Open,
            // which is why it is freed straight after the call and before the result is checked.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
            // Any code other than ZBCR_SUCCESS, whether 0 or a negative error, is treated as
            // failure, and nothing needs closing in that case.
            if (ret != ZBCR_SUCCESS)
            {
                System.Console.WriteLine("Open scanner fail");
                return;
            }
            System.Console.WriteLine("Open scanner successfully");

            System.Console.WriteLine("Waiting for deocde... ");
            System.Console.WriteLine("Enter esc exit: ");
      
            while (true)
            {
                System.ConsoleKeyInfo inky = System.Console.ReadKey();
                System.Console.Write("\n");
                // 27 is the Escape character; any other key only pauses for a second before
                // waiting again, while decoding goes on in the callback.
                if (inky.KeyChar == (char)27)
                {
                    break;
                }
                System.Threading.Thread.Sleep(1000);
            }

            ZBCR_Close();
            // Keeps the delegate object reachable until the scanner is closed; the native library
            // holds only a function pointer, so if the delegate were collected while the scanner
            // could still call back, the call would land on freed code.
            System.GC.KeepAlive(func);
            // Waits for one more key so the output stays visible before the process exits.
            System.Console.ReadKey();
            
        }
    }
}
