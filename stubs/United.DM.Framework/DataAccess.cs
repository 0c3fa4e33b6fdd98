// Stand-in for the host's data access contracts (United.DM.Contract): only the members that the
// plug-in calls. Not the host's own code; DataAccessManager in Services.cs implements them in memory.
using System.Collections.Generic;

namespace United.DM.Contract
{
    public enum TableName
    {
        ALARM_ONACTIVE,
        CBI_STAT,
        BI_STAR_COLLECT_INPUT,
        BI_STAR_OUTPUT,
    }

    public enum OperationType
    {
        Primary,
    }

    public enum DatabaseInnerType
    {
        SdmProject,
    }

    public enum WriteWay
    {
        Append,
    }

    public interface IDataAccessManager
    {
        INewDataAccess GetDataAccess();
    }

    public interface INewDataAccess
    {
        string GetFixedSchameName();
        IList<object> ReadRecordsFromDatabase(string schemaName, TableName table, object condition, OperationType operation);
        void WriteRecordToDatabase(object record, DatabaseInnerType database, TableName table, WriteWay way);
    }
}
