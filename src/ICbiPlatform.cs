/*
 * Platform contract that keeps separate timeline and realtime CBI objects, each found by id or by
 * data source. It also carries the CBI software and data versions, recognizes CBI messages, and
 * handles log-download and full-package data. It exposes a callback for loop-code alarm status
 * changes and an IO alarm configuration.
 */
using System;
using System.Collections.Generic;
using United.DM.Framework.Contract;

namespace United.DM.SDM.CbiPlatform
{
    public interface ICbiPlatform : ICulturable
    {
        string CbiSoftwareVersion { get; set; }
        string CbiDataVersion { get; set; }
        #region 方法 get
        /// <summary>
        /// 根据指定CBI的Id获取指定CBI时间线对象
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        ICbi GetTimelineCbiById(string id);
        /// <summary>
        /// 根据指定CBI的数据源获取指定CBI时间线对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        ICbi GetTimelineCbiBySource(string source);
        /// <summary>
        /// 根据指定CBI的Id获取指定CBI实时数据对象
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        ICbi GetRealtimeCbiById(string id);
        /// <summary>
        /// 根据指定CBI的数据源获取指定CBI实时数据对象
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        ICbi GetRealtimeCbiBySource(string source);
        #endregion
        #region 方法 set


        bool IsCbiPackage(IMessage message);
        bool CbiPlatformInitSuccess { get; set; }
        uint SwVersion { get; set; }
        Action<Dictionary<LoopCodeAlarmInfo,bool>> OnLoopCodeAlarmStatusChangeForCsmHandle { get; set; }
        void HandleLogDownloadData(IMessage mes);
        /// <summary>
        /// Takes a list of objects and returns string pairs.
        /// </summary>
        Dictionary<string, string> HandleFullPackageData(List<object> objList);
        #endregion

        /// <summary>
        /// Maps a string key to a record holding cage address, board type, bit id, index and board
        /// number.
        /// </summary>
        Dictionary<string, CBIIOAlarmInfo> CBIIOAlarmConfig { get; set; }
    }
}
