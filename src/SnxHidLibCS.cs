/*
 * Declares P/Invoke entry points into the native SnxHidLib.DLL, which Program.UnZip places beside
 * the executable, where the default DLL search finds it. Each import uses StdCall with
 * SetLastError. The library loads on the first call, so calling any of these before the DLL is in
 * place throws DllNotFoundException. String arguments pass as raw IntPtr, which leaves allocating,
 * encoding and freeing that memory to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace FirmwareUpdate
{
    public class SnxHidLibCS
    {
        /// <summary>
        /// SetLastError=true makes the marshaler save the Win32 error right after the call, where
        /// Marshal.GetLastWin32Error can read it.
        /// </summary>
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern int SnxISP_GetDevNum(ushort wVid, ushort wPid);

        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_SetDevNum(uint nDevNum);

        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern void SnxISP_SetDevIndex(Int32 DevIndex);

        /// <summary>
        /// DeviceName is a buffer owned by the caller. The declaration carries no length, so the
        /// buffer must be large enough for whatever the native side writes into it.
        /// </summary>
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_GetDevName(Int32 DevIndex, IntPtr DeviceName);

        /// <summary>
        /// The caller allocates unmanaged memory for the string and frees it after the call
        /// returns; the marshaler neither copies nor frees an IntPtr.
        /// </summary>
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_SetChipName(IntPtr strChipName);

        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern int SnxISP_GetChipSeries(IntPtr strChipName);

        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_SetPassword(IntPtr strPassword);

        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_SetVendorID(UInt16 wVid);

        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_SetProductID(UInt16 wPid);
        
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_LoadHexFileData(IntPtr strFileName);

        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_LoadSN8FileData(IntPtr strFileName);
        
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern UInt16 SnxISP_GetSN8CheckSum();
        /// <summary>
        /// The buffer and its byte count travel as separate arguments, so nBufferLength must not
        /// exceed the size allocated for bufSN8. The same pairing holds for WriteData and ReadData.
        /// </summary>
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_LoadBuffer(IntPtr bufSN8, UInt32 nBufferLength);
        /// <summary>
        /// Without a MarshalAs attribute, a bool is marshaled as a four-byte Win32 BOOL, with
        /// nonzero meaning true, both here and in the bool return values.
        /// </summary>
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern void SnxISP_SetXtalEnable(bool bEnabled);

        /// <summary>
        /// UInt16 results come back as raw numbers with no managed mapping, and callers interpret
        /// them.
        /// </summary>
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern UInt16 SnxISP_StartISP();
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern int SnxISP_GetISPProcessPos();
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_IsWorkFinished();
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_SetCodeSecurity(int nCodeSecurity);
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_WriteData(IntPtr buf, UInt32 nBufferLength);
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern bool SnxISP_ReadData(IntPtr buf, UInt32 nBufferLength);
        /// <summary>
        /// Returns the library's own error number, which is separate from the Win32 error captured
        /// through SetLastError.
        /// </summary>
        [DllImport("SnxHidLib.DLL", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern UInt16 SnxISP_GetLastErrorCode();
    }
}
