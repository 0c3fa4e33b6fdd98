/*
 * A loop-code fault record with a fault loop id and a fault type byte, plus the time it was last
 * received.
 */
using System;

namespace United.DM.SDM.CbiPlatform
{
    public struct LoopCodeAlarm
    {
        public uint FaultLoopID;
        public byte FaultType;
    }
    public class LoopCodeAlarmInfo
    {
        public LoopCodeAlarm loopCodeAlarmStruct;
        public DateTime LastReceiveTime;
    }
}
