/*
 * Share kinds 0 to 3, plus Special, the sign bit, set through an unchecked cast.
 */
using System;

namespace Trinet.Networking
{
    [Flags]
    public enum ShareType : int
    {
        Disk = 0x00000000,
        Printer = 0x00000001,
        Device = 0x00000002,
        IPC = 0x00000003,
        Special = unchecked((int)0x80000000),
    }
}
