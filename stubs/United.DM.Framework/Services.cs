// Stand-ins for the host program's services, exported by MEF for the example host and the tests:
// a timeline, an alarm platform, an in-memory data access and a language service. Not the host's code.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using United.DM.Contract;
using United.DM.Framework;
using United.DM.Framework.Contract;
using United.DM.Model;

namespace United.DM.Services
{
    /// <summary>A packet as the host hands it on.</summary>
    public class Message : IMessage
    {
        public byte[] Binary { get; set; }
        public string Source { get; set; }
        public uint Type { get; set; }
        public uint Module { get; set; }
        public uint Cycle { get; set; }
        public string Text { get; set; }
        public DateTime ServerTime { get; set; }

        public string BinaryString
        {
            get { return Binary == null ? "" : BitConverter.ToString(Binary).Replace("-", ""); }
        }
    }

    [Export(typeof(ITimeline))]
    public class Timeline : ITimeline
    {
        public bool IsReplayEnabled { get; set; }
    }

    /// <summary>Keeps and prints each published alarm.</summary>
    [Export(typeof(IAlarmPlatform))]
    public class AlarmPlatform : IAlarmPlatform
    {
        public readonly List<Alarm> Alarms = new List<Alarm>();

        public void OnPublishAlarm(Alarm alarm)
        {
            lock (Alarms)
            {
                Alarms.Add(alarm);
            }
            Console.WriteLine("alarm: {0}", alarm);
        }
    }

    /// <summary>Keeps each table's records in memory, prints each written one, and answers reads from them.</summary>
    [Export(typeof(IDataAccessManager))]
    public class DataAccessManager : IDataAccessManager, INewDataAccess
    {
        private readonly Dictionary<TableName, List<object>> tables = new Dictionary<TableName, List<object>>();

        public INewDataAccess GetDataAccess()
        {
            return this;
        }

        public string GetFixedSchameName()
        {
            return "sdm";
        }

        public IList<object> ReadRecordsFromDatabase(string schemaName, TableName table, object condition, OperationType operation)
        {
            lock (tables)
            {
                List<object> records;
                return tables.TryGetValue(table, out records) ? records.ToList() : new List<object>();
            }
        }

        public void WriteRecordToDatabase(object record, DatabaseInnerType database, TableName table, WriteWay way)
        {
            lock (tables)
            {
                if (!tables.ContainsKey(table))
                {
                    tables[table] = new List<object>();
                }
                tables[table].Add(record);
            }
            Console.WriteLine("record: {0} {1}", table, record);
        }
    }

    /// <summary>Keeps what registers with the language service.</summary>
    [Export(typeof(ILanguage))]
    public class Language : ILanguage
    {
        public readonly List<ICulturable> Registered = new List<ICulturable>();

        public void AddViewModelResource(ICulturable culturable)
        {
            Registered.Add(culturable);
        }
    }
}
