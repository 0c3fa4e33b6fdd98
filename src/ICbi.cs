using System;
using System.Collections.Generic;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// CBI的接口定义
    /// CBI分为时间线上的CBI和实时数据CBI
    /// 时间线CBI从指定的packge中解析指定CBI数据
    /// 实时数据CBI接收实时数据解析指定CBI的数据
    /// </summary>
    public interface ICbi
    {
        #region 属性
        /// <summary>
        /// CBI的Id
        /// </summary>
        string Id { get; }
        /// <summary>
        /// 用于解析本CBI的数据源集合
        /// </summary>
        string[] DataSource { get; }
        /// <summary>
        /// DM可以单步的网络包周期
        /// </summary>
        int CurrentCycle { get; set; }
        #region 变量相关
        /// <summary>
        /// 变量集合里的变量个数
        /// </summary>
        int VarCount { get; }
        #endregion
        #endregion

        #region 方法
        #region 逻辑表达式相关
        /// <summary>
        /// 根据索引从逻辑表达式结合中获取指定逻辑表达式
        /// Integer类型的indexer
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        ILogicExpression GetLogicExpression(int index);
        /// <summary>
        /// 根据Id从逻辑表达式结合中获取结果符合条件的逻辑表达式
        /// string类型的indexer
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        ILogicExpression GetLogicExpression(string id);
        /// <summary>
        /// 获取整个逻辑表达式集合
        /// </summary>
        /// <returns></returns>
        IList<ILogicExpression> GetAllLogicExpression();
        #endregion
        #region 变量相关
        /// <summary>
        /// 根据索引从变量集合中获取指定索引的变量
        /// Integer类型的indexer
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        ICbiVar GetVar(int index);
        /// <summary>
        /// Returns all variables as an array; GetAllVar gives the same set as a list.
        /// </summary>
        ICbiVar[] GetAllVarArray();        
        /// <summary>
        /// 根据Id从变量集合中获取指定ID的变量
        /// string类型的indexer
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        ICbiVar GetVar(string id);
        /// <summary>
        /// 根据Id获取指定变量的索引
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        int GetVarIndex(string id);
        /// <summary>
        /// Clears IsChanged on every variable once the changed trees have been refreshed.
        /// </summary>
        void ResetVarChanged();
        /// <summary>
        /// 获取整个变量集合
        /// </summary>
        /// <returns></returns>
        IList<ICbiVar> GetAllVar();

        /// <summary>
        /// Current and previous sync-detection values, kept as a pair so the two cycles can be
        /// compared.
        /// </summary>
        Dictionary<string, bool> DicCurrentSyncDetectVars { get; set; }
        Dictionary<string, bool> DicLastSyncDetectVars { get; set; }
        /// <summary>
        /// CBI VI
        /// </summary>
        Dictionary<string, bool> DicCurrentVIVars { get; set; }
        #endregion
        #region 故障相关
        int ErrorCount { get;}
        /// <summary>
        /// Fault lookup by cage address, and by cage address plus bit index for input and output
        /// bits.
        /// </summary>
        IError GetCageError(byte address);
        IError GetInputBitError(byte address, byte index);
        IError GetOutputBitError(byte address, byte index);
        /// <summary>
        /// 根据索引从Error结合中获取指定结果变量的Error
        /// Integer类型的indexer
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        IError GetError(int index);
        /// <summary>
        /// 根据Id从Error结合中获取指定结果变量的Error
        /// string类型的indexer
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        IError GetError(string id);
        /// <summary>
        /// Builds the display tree for the expression whose result variable has this Id.
        /// </summary>
        ILogicTreeNode GetLogicTree(string id);
        #endregion
        IList<IError> GetAllError();
        #endregion

        /// <summary>
        /// 实时解析收到的CBI报文并填充响应CBI中的变量
        /// </summary>
        /// <param name="data">收到的CBI报文字节序列</param>
        void Update(Byte[] data, bool isRealtime, bool isReplayEnabled, UInt32 swVersion);
        /// <summary>
        /// changeTime stamps the variable changes decoded from this data.
        /// </summary>
        void UpdateCbiVar(Byte[] data, UInt32 swVersion, DateTime changeTime);
        /// <summary>
        /// Handles the first data of a session, which has no earlier state to compare against.
        /// </summary>
        void UpdateFirstCbiVar(Byte[] data, UInt32 swVersion);
        void Reset();
        /// <summary>
        /// 指示CBI数据更新完成的事件
        /// 收到新的CBI报文完成数据更新后触发
        /// </summary>
        event Action CbiUpdateCompleted;
        /// <summary>
        /// Raised when sync detection should begin.
        /// </summary>
        event Action CbiStartDetectSync;
        event Action<bool> CbiAlarm_VIO;
        /// <summary>
        /// Forwards a key and a variable string to the log-download consumer.
        /// </summary>
        Action<string, string> TransDataToLogDownload { get; set; }
        Action<Dictionary<LoopCodeAlarmInfo, bool>> OnLoopCodeAlarmHandle_CSM { get; set; }
    }
}
