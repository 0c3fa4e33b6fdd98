// Stand-in for the host framework's contracts (United.DM.Framework.Contract): the interfaces and
// enums that the plug-in uses, with only the members it calls. Not the host's own code.
using System;
using System.Collections.Generic;
using System.Windows;

namespace United.DM.Framework.Contract
{
    /// <summary>One packet as the host hands it to a function.</summary>
    public interface IMessage
    {
        byte[] Binary { get; }
        string Source { get; }
        uint Type { get; }
        uint Module { get; }
        uint Cycle { get; }
        string BinaryString { get; }
        string Text { get; }
        DateTime ServerTime { get; }
    }

    /// <summary>A plug-in function: the host asks Filter, then hands on the packets it accepts.</summary>
    public interface IFunction
    {
        Predicate<IMessage> Filter { get; }
        void OnRealtimeMessageArrive(IMessage msg);
        void OnTimelineMessageArrive(IMessage msg);
    }

    public interface ITimeline
    {
        bool IsReplayEnabled { get; }
    }

    public interface ILanguage
    {
        void AddViewModelResource(ICulturable culturable);
    }

    public interface ICulturable
    {
        ILanguage culture { get; set; }
        List<string> resourcesList { get; set; }
        void culture_CultureChanged(string info);
    }

    public interface ICultureProvider
    {
        ResourceDictionary Resources { get; set; }
        string KeyHeader { get; }
        ICulturable Culturable { get; }
    }

    public enum AlarmStatus
    {
        ACTIVE,
        CANCELED,
        Active,
        LostActive,
    }

    public enum AlarmLevel
    {
        Level_1,
        Level_2,
        Level_3,
        Alarm,
        Info,
    }

    public enum AlarmType
    {
        AFFECT_PRODUCT_ONLY,
        Equipment,
        Application,
    }
}

namespace United.DM.Framework.Part
{
    using United.DM.Framework.Contract;

    /// <summary>Base of a function: accepts nothing and does nothing until overridden.</summary>
    public abstract class FunctionBase : IFunction
    {
        public virtual Predicate<IMessage> Filter
        {
            get { return m => false; }
        }

        public virtual void OnRealtimeMessageArrive(IMessage msg)
        {
        }

        public virtual void OnTimelineMessageArrive(IMessage msg)
        {
        }
    }
}

namespace United.DM.Framework
{
    public interface IAlarmPlatform
    {
        void OnPublishAlarm(United.DM.Model.Alarm alarm);
    }
}

namespace United.DM.Managers
{
    using United.DM.Framework.Contract;

    /// <summary>Keeps the culture providers that register for key lookup.</summary>
    public static class AnalyzeKeyParaManager
    {
        public static readonly List<ICultureProvider> CultureProviders = new List<ICultureProvider>();

        public static void AddCultureProviderOjbect(ICultureProvider provider)
        {
            lock (CultureProviders)
            {
                CultureProviders.Add(provider);
            }
        }
    }
}

namespace ADVTECH.External
{
    public enum PackageType : uint
    {
        CPT_REQ_FULL_SYS_VAR_VALUE = 0x01,
        CPT_RPL_FULL_SYS_VAR_VALUE = 0x02,
        CPT_SET_PART_SYS_VAR_VALUE = 0x03,
        CPT_RPL_ACK_PART_SYS_VAR_VALUE = 0x04,
        CPT_REQ_ALL_CODE_DATA_VALUE = 0x05,
    }

    public enum ModuleId : uint
    {
        MID_LOGIC = 0x01,
    }
}
