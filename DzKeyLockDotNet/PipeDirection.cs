/*
 * Flag values for a named pipe's open mode. Duplex equals inbound OR outbound (1 | 2 = 3).
 */
using System;

namespace Melralia.BravoVex.ICubeDev.DzKeyLockDotNet
{
    [FlagsAttribute]
    public enum PipeDirection : uint
    {
        PIPE_ACCESS_INBOUND = 0x00000001,
        PIPE_ACCESS_OUTBOUND = 0x00000002,
        PIPE_ACCESS_DUPLEX = 0x00000003,
        FILE_FLAG_OVERLAPPED = 0x40000000,
    }
}
