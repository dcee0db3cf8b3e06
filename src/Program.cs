/*
 * Opens a barcode scanner through the native ZBCR library, passing port settings in an unmanaged
 * buffer and a callback delegate for decoded data. ReadData copies each decoded buffer into
 * managed memory and prints its length and ASCII text. Main then waits on keys until Esc, closes
 * the scanner, and keeps the delegate reachable until after the close.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace examples
{
    class Program
    {

        // Returned code
        private const int ZBCR_FAIL = 0;
        /// <summary>
        /// Success is 1; failure is reported as 0 or as one of the negative codes below.
        /// </summary>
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
        private const int ZBCR_FILE_NOT_FOUND = -13;
        private const int ZBCR_CRC_ERROR = -14;
        private const int ZBCR_BSP_ILLEGAL = -15;
        private const int ZBCR_OPEN_PER_DENIED = -30;

        /// <summary>
        /// StdCall has to match the native calling convention, because the library invokes this
        /// delegate through a function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CALL_BACK_DATA(IntPtr dataPtr, uint length, uint userdata);

        /// <summary>
        /// With Pack = 4, the short portNo sits at offset 0, two padding bytes follow, and baudRate
        /// sits at offset 4, so the unmanaged size is 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct PortParam
        {
            public short portNo;
            public UInt32 baudRate;
        }

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_Open(System.IntPtr pParam, CALL_BACK_DATA pfnReadData, UInt32 userdata);

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_Open2(short portNo, UInt32 baudRate, CALL_BACK_DATA pfnReadData, UInt32 userdata);

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_OutDataMode(UInt32 mode);

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_Close();

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_StartScan();

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_StopScan();

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_ControlCmd(Byte[] pInputBuffer, UInt32 nBytesInInputBuffer, Byte[] pOutputBuffer, UInt32 nSizeOfOutputBuffer, ref UInt32 pnBytesReturned);

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_SetupRead(Byte[] pInputBuffer, UInt32 nBytesInInputBuffer, Byte[] pOutputBuffer, UInt32 nSizeOfOutputBuffer, ref UInt32 pnBytesReturned);

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_SetupWrite(Byte[] pInputBuffer, UInt32 nBytesInInputBuffer, Byte[] pOutputBuffer, UInt32 nSizeOfOutputBuffer, ref UInt32 pnBytesReturned);

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_StatusRead(Byte[] pInputBuffer, UInt32 nBytesInInputBuffer, Byte[] pOutputBuffer, UInt32 nSizeOfOutputBuffer, ref UInt32 pnBytesReturned);

        [DllImport("ZBCR.dll", ExactSpelling = true)]
        static private extern int ZBCR_ReadDecode(UInt32 ntimeOut, Byte[] pOutputBuffer, UInt32 nSizeOfOutputBuffer, ref UInt32 pnBytesReturned);


        /// <summary>
        /// Copies length bytes from the native buffer into an array one byte longer and then
        /// decodes the whole array as ASCII. For example, length 5 gives a 6-byte array: bytes 0 to
        /// 4 are copied and byte 5 is set to zero.
        /// </summary>
        public static void ReadData(IntPtr dataPtr, UInt32 length, UInt32 userdata)
        {
            int len = (int)length;
            Byte[] bytebuff = new Byte[len + 1];


            Marshal.Copy(dataPtr, bytebuff, 0, len);

            bytebuff[len] = 0;
            Console.WriteLine("Decode data length({0}):", len);
            Console.WriteLine(Encoding.ASCII.GetString(bytebuff));

        }
        static void Main(string[] args)
        {
            // Define callback which for getting data
            Program.CALL_BACK_DATA callBackFunc = new Program.CALL_BACK_DATA(ReadData);

            // Set port parameters
            PortParam pp;
            pp.portNo = -1;        // -1: auto scan serial port
            pp.baudRate = 115200;

            // Convert pp to IntPtr
            System.IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(pp));
            System.Runtime.InteropServices.Marshal.StructureToPtr(pp, ptr, true);
            
            // Open receives the port settings, the callback and a userdata value of 0.
            int ret = ZBCR_Open(ptr, callBackFunc, 0);
            // The unmanaged copy of pp is freed right after Open returns, so the pointer is only
            // valid during that call.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);           // Release ptr
            // Any return other than 1, including 0 and every negative code, ends the program here
            // without calling Close.
            if (ret != ZBCR_SUCCESS)
            {
                Console.WriteLine("Open scanner fail");
                return;
            }

            Console.WriteLine("Open scanner successfully");
            
            // Decode data(in barcode mode) 
            Console.WriteLine("Waiting for deocde... ");

            // Exit
            Console.WriteLine("Enter esc exit: ");
            // ReadData prints decoded barcodes while this loop waits for keys.
            while (true)
            {
                ConsoleKeyInfo key = Console.ReadKey();
                Console.Write("\n");
                // 0x1b is the ASCII Escape character, and it is the only key that leaves the loop.
                if (key.KeyChar == 0x1b)
                    break;
                
                // After each non-Esc key, the loop pauses one second before reading the next key.
                Thread.Sleep(1000);
            }
            
            
            // The return code of Close is ignored.
            ZBCR_Close();
            // The delegate is only referenced from managed code by this local. KeepAlive after
            // Close stops the garbage collector from reclaiming it while the library can still
            // call it.
            GC.KeepAlive(callBackFunc);

             // Waits for one more key so the console output stays visible before the program
             // exits.
             Console.ReadKey();
        }
    }
}
