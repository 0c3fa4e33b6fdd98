/*
 * Manager contract for CBI objects, which can be found by id or by data source. It also lists
 * communication input and output variable names and indices, holds the realtime and log-download
 * variable lists, and raises events to refresh them.
 */
using System.Collections.Generic;

namespace United.DM.SDM.CbiPlatform
{
    public interface ICbiManager
    {
        IList<string> Lst_CommInputVarStr { get; set; }
        IList<string> Lst_CommOutputVarStr { get; set; }
        string GetCommInputVarName(int index);
        string GetCommOutputVarName(int index);

        IList<int> Lst_CommOutputIdx { get; set; }
        IList<int> Lst_CommInputIdx { get; set; }
        ICbi GetCbiById(string id);
        ICbi GetCbiBySource(string source);      
        List<ICbi> GetCbiArray();
        void TransferDataToLogDownload(string key, string logDownloadCbiVarStr);
        bool CbiManagerInitSuccess { get; set; }
        List<RealtimeCbiVar> RealtimeCbiVar { get; set; }
        List<LogDownloadCbiVar> LogDownloadCbiVar { get; set; }
        event RefreshRealtimeVar OnRefreshRealtimeVar;
        event RefreshLogDownloadVar OnRefreshLogDownloadVar;
    }
}
