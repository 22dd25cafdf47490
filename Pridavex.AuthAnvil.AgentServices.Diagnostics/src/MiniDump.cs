using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Pridavex.AuthAnvil.AgentServices.Diagnostics
{
    /// <summary>
    /// P/Invoke wrapper around MiniDumpWriteDump in dbghelp for the current process.
    /// </summary>
    public static class MiniDump
    {
        /// <summary>
        /// The dump options for WriteDump
        /// </summary>
        [Flags]
        public enum DumpOptions : uint
        {
            None = 0x0,
            WithDataSegs = 0x00000001,
            WithFullMemory = 0x00000002,
            WithHandleData = 0x00000004,
            FilterMemory = 0x00000008,
            ScanMemory = 0x00000010,
            WithUnloadedModules = 0x00000020,
            WithIndirectlyReferencedMemory = 0x00000040,
            FilterModulePaths = 0x00000080,
            WithProcessThreadData = 0x00000100,
            WithPrivateReadWriteMemory = 0x00000200,
            WithoutOptionalData = 0x00000400,
            WithFullMemoryInfo = 0x00000800,
            WithThreadInfo = 0x00001000,
            WithCodeSegs = 0x00002000,
            WithoutAuxiliaryState = 0x00004000,
            WithFullAuxiliaryState = 0x00008000,
            WithPrivateWriteCopyMemory = 0x00010000,
            IgnoreInaccessibleMemory = 0x00020000,
            /// <summary>
            /// Mask of all flags above, not an option to pass by itself.
            /// </summary>
            ValidTypeFlags = 0x0003ffff,
        }

        /// <summary>
        /// Exception information.
        /// </summary>
        public enum ExceptionInfo
        {
            None,
            Present
        }

        /// <summary>
        /// Interop structure for the exception information passed to WriteDump.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct MiniDumpExceptionInformation
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            [MarshalAs(UnmanagedType.Bool)]
            public bool ClientPointers;
        }

        /// <summary>
        /// Import the MiniDumpWriteDump odd function from the API so
        /// that we can perform mini dump.
        /// </summary>
        /// <param name="hProcess">Process handle</param>
        /// <param name="processId">PID</param>
        /// <param name="hFile">File handle</param>
        /// <param name="dumpType">Dump options</param>
        /// <param name="expParam">(Optional) Exception information</param>
        /// <param name="userStreamParam">(Optional) User Stream information</param>
        /// <param name="callbackParam">(Optional) Callback information</param>
        /// <returns>Success?</returns>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump",
                            CallingConvention = CallingConvention.StdCall,
                            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
                                ExactSpelling = true, SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess,
                    uint processId, SafeHandle hFile, uint dumpType,
                    ref MiniDumpExceptionInformation expParam,
                    IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>
        /// Import the MiniDumpWriteDump odd function from the API so
        /// that we can perform mini dump.
        /// </summary>
        /// <param name="hProcess">Process handle</param>
        /// <param name="processId">PID</param>
        /// <param name="hFile">File handle</param>
        /// <param name="dumpType">Dump options</param>
        /// <param name="expParam">(Optional) Exception information</param>
        /// <param name="userStreamParam">(Optional) User Stream information</param>
        /// <param name="callbackParam">(Optional) Callback information</param>
        /// <returns>Success?</returns>
        [DllImport("dbghelp.dll", EntryPoint = "MiniDumpWriteDump",
                            CallingConvention = CallingConvention.StdCall,
                            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
                                ExactSpelling = true, SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess,
                        uint processId, SafeHandle hFile, uint dumpType,
                        IntPtr expParam, IntPtr userStreamParam,
                        IntPtr callbackParam);


        /// <summary>
        /// Call the MiniDumpWriteDump in the API to capture a mini dump
        /// of the running process.
        /// </summary>
        /// <param name="fileHandle">The handle of the file to write</param>
        /// <param name="options">The dump options</param>
        /// <param name="exceptionInfo">Should we pass the exception pointer?</param>
        /// <returns>Success?</returns>
        public static bool Write(SafeHandle fileHandle, DumpOptions options, ExceptionInfo exceptionInfo)
        {
            // Process objects from GetCurrentProcess are not disposed here.
            var processHandle = Process.GetCurrentProcess().Handle;
            var processId = (uint)Process.GetCurrentProcess().Id;

            var mdex = new MiniDumpExceptionInformation
            {
                ThreadId = GetCurrentThreadId(),
                ClientPointers = false,
                ExceptionPointers = IntPtr.Zero
            };
            // If the caller wants to include the exception pointer, get them from unmanaged storage
            if (exceptionInfo == ExceptionInfo.Present)
            {
                // Non-zero only while an exception is being handled on this thread, e.g. inside a
                // catch block; elsewhere it returns zero and the dump carries no exception record.
                mdex.ExceptionPointers = Marshal.GetExceptionPointers();
            }

            // If the exception pointer is nullptr, do not include exception information
            if (mdex.ExceptionPointers == IntPtr.Zero)
            {
                return MiniDumpWriteDump
                    (processHandle, processId, fileHandle, (uint)options,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            else
            {
                return MiniDumpWriteDump
                    (processHandle, processId, fileHandle, (uint)options,
                    ref mdex, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// The native thread id is needed; managed thread ids do not match it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
    }
}
