/*
 * Reads hardware facts through Win32 calls and .NET drive APIs: total RAM and available commit
 * from a GlobalMemoryStatusEx snapshot, whether a volume has a seek penalty via a storage property
 * IOCTL, and free space on the drive holding a path. Each public method takes a fresh reading and
 * shares no state. The disk methods return null instead of throwing when no answer can be
 * obtained.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Quanonex.Launcher.Core;

// Железо машины: RAM, свободный commit, тип диска, свободное место.
public static class SystemInfo
{
    /// <summary>
    /// Field order and widths must mirror the native MEMORYSTATUSEX, because the marshaller copies
    /// the fields sequentially.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys;
        public ulong TotalPageFile, AvailPageFile;
        public ulong TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [StructLayout(LayoutKind.Sequential)]
    private struct StoragePropertyQuery
    {
        public int PropertyId, QueryType;
        public byte AdditionalParameters;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct SeekPenaltyDescriptor
    {
        public uint Version, Size;
        /// <summary>
        /// Marshalled as one byte so the struct matches the native one-byte flag rather than a
        /// four-byte BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty;
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr sec, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        ref StoragePropertyQuery inBuf, int inSize, out SeekPenaltyDescriptor outBuf, int outSize,
        out int returned, IntPtr overlapped);

    private static MemoryStatusEx Status()
    {
        // The API reads Length to learn the struct size, so it must be filled in before the call.
        var s = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        GlobalMemoryStatusEx(ref s);
        return s;
    }

    /// <summary>
    /// Rounded to whole GiB: 17,000,000,000 bytes is about 15.83 GiB and becomes 16.
    /// </summary>
    public static int TotalMemoryGb() => (int)Math.Round(Status().TotalPhys / 1024.0 / 1024 / 1024);
    public static double FreeCommitGb() => Status().AvailPageFile / 1024.0 / 1024 / 1024;

    // HDD ли диск (null — не определить, тогда молчим).
    public static bool? IsHdd(string driveRoot)
    {
        try
        {
            // A root such as "C:\" is trimmed to "C:" and becomes the device path \\.\C:; access 0
            // opens the volume for querying only.
            using var h = CreateFile(@"\\.\" + driveRoot.TrimEnd('\\'), 0,
                3 /*READ|WRITE*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero);
            // An invalid handle, a failed IOCTL or any exception all give null, which callers must
            // read as unknown.
            if (h.IsInvalid) return null;
            var q = new StoragePropertyQuery { PropertyId = 7 /*SeekPenaltyProperty*/, QueryType = 0 };
            const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, ref q,
                Marshal.SizeOf<StoragePropertyQuery>(), out var d,
                Marshal.SizeOf<SeekPenaltyDescriptor>(), out _, IntPtr.Zero)) return null;
            return d.IncursSeekPenalty;
        }
        catch { return null; }
    }

    // Свободно на диске пути, ГБ.
    public static double? FreeDiskGb(string path)
    {
        try
        {
            // GetFullPath resolves a relative path against the current directory before its root
            // is taken.
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return null;
            var di = new System.IO.DriveInfo(root);
            return di.IsReady ? di.AvailableFreeSpace / 1024.0 / 1024 / 1024 : null;
        }
        catch { return null; }
    }
}
