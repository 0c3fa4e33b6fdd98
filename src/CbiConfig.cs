namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// What the CBI configuration says that is the same for every CBI manager.
    /// </summary>
    public static class CbiConfig
    {
        /// <summary>
        /// 联锁数据版本
        /// </summary>
        public static string CbiDataVersion { get; set; }
    }
}
