using System;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// One change of a live CBI variable, as shown in the live variable list.
    /// </summary>
    public class RealtimeCbiVar
    {
        public string CodeName { get; set; }
        public string SubSystem { get; set; }
        public string CodeType { get; set; }
        /// <summary>
        /// Old and new value, such as "0-->1".
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Time held in the previous value.
        /// </summary>
        public string Duration { get; set; }
        public DateTime StartTime { get; set; }
        public string VarValue { get; set; }
        public bool IsChanged { get; set; }
    }

    /// <summary>
    /// One log-download update: the CBI it belongs to and the text of its changed variables.
    /// </summary>
    public class LogDownloadCbiVar
    {
        public string Key { get; set; }
        public string LogDownloadCbiVarStr { get; set; }
    }
}
