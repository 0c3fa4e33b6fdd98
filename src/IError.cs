/*
 * Contract for a CBI fault entry with an id, an index, a fault flag and a change flag.
 */
using System;
using System.ComponentModel;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// CBI故障接口
    /// </summary>
    public interface IError : INotifyPropertyChanged
    {
        string Id { get; }
        int Index { get; }
        bool IsError { get; set; }
        bool IsChanged { get; set; }
    }
}
