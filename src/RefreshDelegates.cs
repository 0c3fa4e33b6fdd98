using System.Collections.Generic;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// 日志下载变量刷新委托
    /// </summary>
    public delegate void RefreshLogDownloadVar(string key, string logDownloadCbiVarStr);
    /// <summary>
    /// 实时变量刷新委托
    /// </summary>
    public delegate void RefreshRealtimeVar(List<RealtimeCbiVar> realtimeCbiVarList);
}
