/*
 * Defines the kinds a CBI variable can have as combinable bit flags, and the contract for a
 * variable. The contract covers its value, its change flag and the expressions that depend on it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// CbiVar类型
    /// </summary>
    [Flags]
    public enum CbiVarType
    {
        /// <summary>
        /// SPARE is zero, so testing it with HasFlag is true for every value. Each other member is
        /// a single distinct bit.
        /// </summary>
        SPARE = 0x00,
        DI = 0x01,
        DO = 0x02,
        COMMI = 0x04,
        COMMO = 0x08,
        SYSTEM = 0x10,
        BOOLEAN = 0x20,
        SYNCI = 0x40,
        SYNCO = 0x80,
        TIME = 0x100,
        SELF = 0x200,
    }
    public interface ICbiVar : INotifyPropertyChanged
    {
        string Id { get; }
        string CbiId { get;}
        CbiVarType Type { get;}
        bool Value { get; set; }
        /// <summary>
        /// 指示变量是否发生变化
        /// 变化后需要刷新跟这个变量有关的逻辑树显示
        /// </summary>
        bool IsChanged { get; set; }
        List<ILogicExpression> Expressions { get; }
    }
}
