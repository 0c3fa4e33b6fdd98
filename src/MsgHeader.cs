using System;
using System.Runtime.InteropServices;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// Message header for software versions up to 0x23020604. Size counts the payload after the
    /// header plus the 4-byte CRC trailer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsgHeader
    {
        public byte MsgType;
        public UInt16 Size;
    }

    /// <summary>
    /// Message header for software versions above 0x23020604, with a 32-bit Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsgHeaderV2
    {
        public byte MsgType;
        public UInt32 Size;
    }

    /// <summary>
    /// Full data (0x51): the values of bits StartBitIndex to EndBitIndex follow, one bit each.
    /// End_Flag 0x55 marks the cycle's last frame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsgCbiAllDataHeader
    {
        public UInt32 CycleNumber;
        public byte End_Flag;
        public UInt16 StartBitIndex;
        public UInt16 EndBitIndex;
    }

    /// <summary>
    /// Change data (0x52): VarNum 16-bit entries follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MsgCbiVarDataHeader
    {
        public UInt32 CycleNumber;
        public byte End_Flag;
        public UInt16 VarNum;
    }

    /// <summary>
    /// Loop-code alarms (0x53): Length entries follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class MsgLoopCodeAlarmHeader
    {
        public UInt16 Length;
    }
}
