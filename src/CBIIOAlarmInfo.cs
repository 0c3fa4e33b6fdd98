using System;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// CBI IO告警信息
    /// </summary>
    public struct CBIIOAlarmInfo
    {
        public uint CageAddress;
        public string BoardType;
        /// <summary>
        /// 位偏算法 用来传递对应CBI BIT值
        /// </summary>
        public uint BitId;
        public uint Index;
        public uint BoardNum;
    }
}
