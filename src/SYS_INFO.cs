/*
 * Mirrors the native structure filled by Sys_GetInformation: two 256-character inline strings, two
 * 30-element UTF-16 arrays and a uint, in an order the native layout must match.
 */
using System.Runtime.InteropServices;

public struct SYS_INFO
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szSystemManufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szSystemSerialNumber;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30, ArraySubType = UnmanagedType.U2)]
    public ushort[] wszModelName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30, ArraySubType = UnmanagedType.U2)]
    public ushort[] wszBIOSVersion;
    public uint dwMachineType;
}
