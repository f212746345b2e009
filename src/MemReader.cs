/*
 * Reads and writes memory of the process that owns a window found by its title. The constructor
 * finds the window, opens its process with read, write and operation rights, and takes the load
 * address of the first module in that process. The outcome goes into State, which callers check
 * before use. All reads and writes share the stored process handle. The multi-pointer methods
 * follow a chain of 64-bit pointers, adding an offset at each step, to reach a final address.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Core
{
    /// <summary>
    /// Outcome of setup; the three non-SUCCESS values name the step that stopped it (window,
    /// process handle, base address).
    /// </summary>
    public enum StateEnum
    {
        SUCCESS,
        FINDWINDOW,//未找到窗口
        OPENPROCESS,//无法打开进程
        BASEADDRESS,//无法获取模块基址
    }
    public class MemReader
    {
        private const int PROCESS_ALL_ACCESS = 2035711;
        private const int PROCESS_VM_READ = 16;
        private const int PROCESS_VM_WRITE = 32;
        private const int PROCESS_VM_OPERATION = 8;

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        public static extern int CloseHandle(IntPtr handle);
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("User32.dll", EntryPoint = "FindWindowEx")]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpClassName, string lpWindowName);
        [DllImport("User32.dll", EntryPoint = "GetWindowThreadProcessId", CharSet = CharSet.Auto)]
        public static extern int GetWindowThreadProcessId(IntPtr hwnd, out uint ID);
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        static extern uint GetLastError();
        [DllImport("kernel32.dll", EntryPoint = "OpenProcess")]
        public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, uint dwProcessId);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PROCESSENTRY32
        {
            private const int MAX_PATH = 260;
            internal uint dwSize;
            internal uint cntUsage;
            internal uint th32ProcessID;
            internal IntPtr th32DefaultHeapID;
            internal uint th32ModuleID;
            internal uint cntThreads;
            internal uint th32ParentProcessID;
            internal int pcPriClassBase;
            internal uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            internal string szExeFile;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MODULEENTRY32
        {
            internal uint dwSize;
            internal uint th32ModuleID;
            internal uint th32ProcessID;
            internal uint GlblcntUsage;
            internal uint ProccntUsage;
            internal IntPtr modBaseAddr;
            internal uint modBaseSize;
            internal IntPtr hModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string szModule;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            internal string szExePath;
        }

        [Flags]
        private enum SnapshotFlags : uint
        {
            HeapList = 0x00000001,
            Process = 0x00000002,
            Thread = 0x00000004,
            Module = 0x00000008,
            Module32 = 0x00000010,
            Inherit = 0x80000000,
            All = 0x0000001F,
            NoHeaps = 0x40000000
        }

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CreateToolhelp32Snapshot([In] uint dwFlags, [In] uint th32ProcessID);

        [DllImport("kernel32.dll")]
        static extern bool Module32First(IntPtr hSnapshot, ref MODULEENTRY32 lpme);

        [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")]
        public static extern bool ReadProcessMemory(IntPtr hProcess, ulong lpBaseAddress, byte[] lpBuffer, int nSize, ref int lpNumberOfBytesRead);
        [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")]
        public static extern bool ReadProcessMemory(IntPtr hProcess, ulong lpBaseAddress, ref ulong lpBuffer, int nSize, ref int lpNumberOfBytesRead);
        [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")]
        public static extern bool ReadProcessMemory(IntPtr hProcess, ulong lpBaseAddress, ref uint lpBuffer, int nSize, ref int lpNumberOfBytesRead);

        [DllImport("kernel32.dll", EntryPoint = "WriteProcessMemory", SetLastError = true)]
        public static extern bool WriteProcessMemory(IntPtr hProcess, ulong lpBaseAddress, byte[] lpBuffer, int nSize, out int lpNumberOfBytesWritten);

        /// <summary>
        /// Shared by every read and write; it stays zero when OpenProcess failed, and the Win32
        /// calls then get a zero handle.
        /// </summary>
        IntPtr hProcess = IntPtr.Zero;
        public StringBuilder ErrorLog = new StringBuilder("",256 * 256);
        /// <summary>
        /// Does not throw when setup fails; callers must read State to learn whether the reader is
        /// usable.
        /// </summary>
        public MemReader(string WindowTitle)
        {
            InitCore(WindowTitle);
        }
        /// <summary>
        /// Each step depends on the one before: the window gives the process id, which is needed
        /// both to open the process and to snapshot its modules.
        /// </summary>
        private bool InitCore(string WindowTitle)
        {
            IntPtr HWND = FindWindow(null, WindowTitle);
            if (HWND == IntPtr.Zero)//游戏界面没有显示,没有窗口句柄
            {
                State = StateEnum.FINDWINDOW;
                Console.WriteLine("没有找到窗口");
                return false;
            }
            else
            {
                uint dwProcessId;
                GetWindowThreadProcessId(HWND, out dwProcessId);
                // These three rights together cover ReadProcessMemory and WriteProcessMemory,
                // which are the only process calls this class makes.
                hProcess = OpenProcess(PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_VM_OPERATION, false, dwProcessId);
                if (hProcess == IntPtr.Zero)
                {
                    State = StateEnum.OPENPROCESS;
                    CloseHandle(hProcess);
                    return false;
                }
                else
                    Console.WriteLine("hProcess:0x{0:X}", hProcess);
                // The base is taken once here and never refreshed, so it describes the module as
                // loaded when the reader was built.
                baseAddr = GetBaseAddr(dwProcessId);//获取基址
                if (baseAddr == 0)
                {
                    State = StateEnum.BASEADDRESS;
                    CloseHandle(hProcess);
                    hProcess = IntPtr.Zero;
                    return false;
                }
                else
                    Console.WriteLine("baseAddr:0x{0:X}", baseAddr);
                State = StateEnum.SUCCESS;
                return true;
            }
        }

        /// <summary>
        /// Returns 0 on any failure, which InitCore treats as the BASEADDRESS state.
        /// </summary>
        private static ulong GetBaseAddr(uint pid)
        {
            IntPtr hSnapshot = CreateToolhelp32Snapshot((uint)SnapshotFlags.Module, pid);
            GetLastError();
            // -1 is the invalid handle value returned when the snapshot cannot be made.
            if (hSnapshot.ToInt64() == -1)
            {
                Console.WriteLine("创建进程模块失败！");
                return 0;
            }
            var me = new MODULEENTRY32();
            // Toolhelp requires dwSize to be set to the struct size before the first call.
            me.dwSize = (uint)Marshal.SizeOf(me);
            // The return value is not checked; if the call fails, modBaseAddr keeps its zero
            // default and the method returns 0.
            Module32First(hSnapshot, ref me);
            long BaseAddress = me.modBaseAddr.ToInt64();
            CloseHandle(hSnapshot);
            return (ulong)BaseAddress;
        }

        /// <summary>
        /// Frees the process handle when the object is collected, since there is no Dispose.
        /// </summary>
        ~MemReader()
        {
            CloseHandle(hProcess);
        }
        public StateEnum State;
        /// <summary>
        /// The pointer-chain methods never add this on their own, so a chain starting at the module
        /// must already include it in its first entry.
        /// </summary>
        public ulong baseAddr;
        /// <summary>
        /// The chain starts from address 0, so ptrlist[0] is absolute. Example {A, 0x10, 0x20}:
        /// read 8 bytes at A giving p1, read at p1+0x10 giving p2, then read nSize bytes at
        /// p2+0x20. With one entry no pointer is read. An empty list makes Last() throw.
        /// </summary>
        public bool MultiPtrRead(ulong [] ptrlist, out byte [] buffer, int nSize, ref int lpNumberOfBytesRead)
        {
            ulong lpAddress = 0;
            buffer = null;
            for (int i = 0; i < ptrlist.Length-1; i++)
            {
                if (!ReadUInt64(lpAddress + ptrlist[i], ref lpAddress, ref lpNumberOfBytesRead))
                {
                    return false;
                }
            }
            // buffer stays null if a pointer read fails, because it is only allocated once the
            // whole chain has resolved.
            buffer = new byte[nSize];
            return ReadProcessMemory(hProcess, lpAddress + ptrlist.Last(), buffer, nSize, ref lpNumberOfBytesRead);
        }
        /// <summary>
        /// Reads directly at lpAddress; no pointers are followed despite the name.
        /// </summary>
        public bool MultiPtrRead(ulong lpAddress, out byte[] buffer, int nSize, ref int lpNumberOfBytesRead)
        {
            buffer = new byte[nSize];
            return ReadProcessMemory(hProcess, lpAddress, buffer, nSize, ref lpNumberOfBytesRead);
        }
        /// <summary>
        /// Walks the chain the same way as MultiPtrRead but returns the final address instead of
        /// reading from it. lpAddress is 0 when it returns false.
        /// </summary>
        public bool MutiPtrToPtr(ulong[] ptrlist, out ulong lpAddress)
        {
            ulong address = 0;
            int lpNumberOfBytesRead=0;
            lpAddress = 0;
            for (int i = 0; i < ptrlist.Length-1; i++)
            {
                if (!ReadUInt64(address + ptrlist[i], ref address, ref lpNumberOfBytesRead))
                {
                    return false;
                }
            }
            lpAddress = address + ptrlist.Last();
            return true;
        }
        /// <summary>
        /// Always reads exactly 4 bytes into lpBuffer.
        /// </summary>
        public bool ReadUInt32(ulong lpBaseAddress, ref uint lpBuffer, ref int lpNumberOfBytesRead)
        {
            return ReadProcessMemory(hProcess, lpBaseAddress, ref lpBuffer, 4, ref lpNumberOfBytesRead);
        }
        /// <summary>
        /// Always reads exactly 8 bytes, which is the pointer width the chain methods assume.
        /// </summary>
        public bool ReadUInt64(ulong lpBaseAddress, ref ulong lpBuffer, ref int lpNumberOfBytesRead)
        {
            return ReadProcessMemory(hProcess, lpBaseAddress, ref lpBuffer, 8, ref lpNumberOfBytesRead);
        }
        /// <summary>
        /// During the chain walk lpNumberOfBytesWrite holds byte counts from the pointer reads;
        /// only the final write sets it to the number of bytes written.
        /// </summary>
        public bool MultiPtrWrite(ulong[] ptrlist,ref byte[] buffer, int nSize, ref int lpNumberOfBytesWrite)
        {
            ulong lpAddress = 0;
            for (int i = 0; i < ptrlist.Length-1; i++)
            {
                if (!ReadUInt64(lpAddress + ptrlist[i], ref lpAddress, ref lpNumberOfBytesWrite))
                {
                    return false;
                }
            }
            return WriteProcessMemory(hProcess, lpAddress + ptrlist.Last(), buffer, nSize, out lpNumberOfBytesWrite);
        }
        /// <summary>
        /// Also writes directly at lpAddress, with no chain.
        /// </summary>
        public bool MultiPtrWrite(ulong lpAddress, ref byte[] buffer, int nSize, ref int lpNumberOfBytesWrite)
        {
            LastErrorCode = 0;
            if (!WriteProcessMemory(hProcess, lpAddress, buffer, nSize, out lpNumberOfBytesWrite))
            {
                // Valid here because the WriteProcessMemory import sets SetLastError.
                LastErrorCode = (uint)Marshal.GetLastWin32Error();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Updated only by the address-based MultiPtrWrite; every other method leaves it unchanged.
        /// </summary>
        public uint LastErrorCode = 0;
        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on Windows x86 and
        /// x64, matching the target process.
        /// </summary>
        public bool WriteUInt32(ulong lpBaseAddress, ref uint lpBuffer, ref int lpNumberOfBytesWrite)
        {
            return WriteProcessMemory(hProcess, lpBaseAddress, BitConverter.GetBytes(lpBuffer), 4, out lpNumberOfBytesWrite);
        }
        public bool WriteUInt64(ulong lpBaseAddress, ref ulong lpBuffer, ref int lpNumberOfBytesWrite)
        {
            return WriteProcessMemory(hProcess, lpBaseAddress, BitConverter.GetBytes(lpBuffer), 8, out lpNumberOfBytesWrite);
        }
    }
}
