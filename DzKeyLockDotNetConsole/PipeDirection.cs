/*
 * Named-pipe access flags. Duplex is inbound and outbound combined (1 | 2 = 3), and the overlapped
 * flag sits in a high bit.
 */
using System;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    [Flags]
    public enum PipeDirection : uint 
    {
        PIPE_ACCESS_INBOUND = 0x00000001,
        PIPE_ACCESS_OUTBOUND = 0x00000002,
        PIPE_ACCESS_DUPLEX = 0x00000003,
        FILE_FLAG_OVERLAPPED = 0x40000000
    }
}
