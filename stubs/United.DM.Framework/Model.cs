// Stand-in for the host's data model (United.DM.Model): an alarm and the records that the plug-in
// writes or reads, each keeping the values it is made with. Not the host's own code.
using System;
using United.DM.Framework.Contract;

namespace United.DM.Model
{
    public class Alarm
    {
        public ulong AlarmId { get; set; }
        public AlarmStatus AlarmStatus { get; set; }
        public AlarmLevel AlarmLevel { get; set; }
        public AlarmType AlarmType { get; set; }
        public DateTime ActiveTime { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} 0x{3:X16} {4}", AlarmStatus, AlarmLevel, AlarmType, AlarmId, Description);
        }
    }

    /// <summary>A row of the table of alarms that are active.</summary>
    public class AlarmOnActiveRecord
    {
        public ulong AlarmId { get; set; }
    }

    public class CbiStatLogRecord
    {
        public string StreamId, SubSystem, Duration, VarName, Status;
        public DateTime CollectTime;
        public long Ticks;

        public override string ToString()
        {
            return string.Format("{0} {1} {2} duration={3}", SubSystem, VarName, Status, Duration);
        }
    }

    public static class CbiStatRecordFactory
    {
        public static CbiStatLogRecord CreateOutputRecord(string streamId, string subSystem, DateTime collectTime, long ticks, string duration, string varName, string status)
        {
            return new CbiStatLogRecord { StreamId = streamId, SubSystem = subSystem, CollectTime = collectTime, Ticks = ticks, Duration = duration, VarName = varName, Status = status };
        }
    }

    public class BiStarCollectRecord
    {
        public uint StreamId, ProcedureId, SubProcedureId;
        public string PortId, Status, CollectInputType, IOType, Duration, SubSystem;
        public DateTime CollectTime;
        public long Ticks;

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4} duration={5}", SubSystem, PortId, Status, CollectInputType, IOType, Duration);
        }
    }

    public static class CollectRecordFactory
    {
        public static BiStarCollectRecord CreateCollectRecord(uint streamId, uint procedureId, uint subProcedureId, string portId, string status, string collectInputType,
            string ioType, DateTime collectTime, long ticks, string duration, string subSystem)
        {
            return new BiStarCollectRecord { StreamId = streamId, ProcedureId = procedureId, SubProcedureId = subProcedureId, PortId = portId, Status = status,
                CollectInputType = collectInputType, IOType = ioType, CollectTime = collectTime, Ticks = ticks, Duration = duration, SubSystem = subSystem };
        }
    }

    public interface IOutputRecord
    {
        string PortId { get; }
        string Status { get; }
        string IOType { get; }
    }

    public class OutputRecord : IOutputRecord
    {
        public uint StreamId, ProcedureId, SubProcedureId;
        public string Duration, SubSystem;
        public DateTime OutputTime;
        public long Ticks;
        public string PortId { get; set; }
        public string Status { get; set; }
        public string IOType { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} duration={4}", SubSystem, PortId, Status, IOType, Duration);
        }
    }

    public static class OutputRecordFactory
    {
        public static IOutputRecord CreateOutputRecord(uint streamId, uint procedureId, uint subProcedureId, string portId, string status, string ioType,
            DateTime outputTime, long ticks, string duration, string subSystem)
        {
            return new OutputRecord { StreamId = streamId, ProcedureId = procedureId, SubProcedureId = subProcedureId, PortId = portId, Status = status,
                IOType = ioType, OutputTime = outputTime, Ticks = ticks, Duration = duration, SubSystem = subSystem };
        }
    }
}
