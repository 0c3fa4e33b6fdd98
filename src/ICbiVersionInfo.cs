namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// Software and data version of the interlocking, as the plug-in has loaded them.
    /// </summary>
    public interface ICbiVersionInfo
    {
        string CbiSoftwareVersion { get; set; }
        string CbiDataVersion { get; set; }
    }
}
