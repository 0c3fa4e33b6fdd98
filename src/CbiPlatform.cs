/*
 * Decodes CBI packets for system A and system B and turns them into alarms and readable variable
 * dumps. At construction it reads a software version string, the IO-alarm bit table and the
 * cage-name table from XML, then binds CBI objects from three separate managers. Realtime packets
 * go through the Filter/IsCbiPackage CRC check and then OnRealtimeMessageArrive, replay packets
 * through OnTimelineMessageArrive, and downloaded log packets through HandleLogDownloadData and
 * HandleFullPackageData. Events raised by the CBI objects call back into AlarmCbiSyncVars,
 * DetectCbiSyncVars and the loop-code forwarder, which publish ACTIVE or CANCELED alarms under
 * fixed IDs through the alarm platform. The CBI lookups block until their manager reports success,
 * so the constructor itself waits for the realtime manager.
 */
#region UsingDirectives
using United.DM.Framework.Part;
using United.DM.Framework.Contract;
using United.DM.Framework;
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using log4net;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;
using System.Xml.Linq;
using United.DM.Framework.Util;
using United.DM.SDM.CbiPlatform.Util;
using ADVTECH.External;
using System.Windows;
using United.DM.Managers;
using System.ComponentModel;
using Caliburn.Micro;
using System.ComponentModel.Composition;
using System.Windows.Markup;

#endregion

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// Exported to the composition container under three contracts, so importers of
    /// ICbiVersionInfo, IFunction and ICbiPlatform all receive this type; OnImportsSatisfied runs
    /// after composition and registers the instance as a culture provider.
    /// </summary>
    [Export(typeof(ICbiVersionInfo))]
    [Export(typeof(IFunction))]
    [Export(typeof(ICbiPlatform))]
    public class CbiPlatform : FunctionBase, ICbiPlatform, ICulturable, ICbiVersionInfo, ICultureProvider, IPartImportsSatisfiedNotification
    {
        private readonly ILog log = LogManager.GetLogger("CbiPlatform");
        /// <summary>
        /// Decodes live packets; the constructor binds its CBIA and CBIB objects to the IO-bit and
        /// loop-code alarm events.
        /// </summary>
        private ICbiManager realtimeCbiManager = new CbiManager();
        /// <summary>
        /// Decodes replayed packets; OnTimelineMessageArrive feeds it only while replay is enabled,
        /// and its CBIA and CBIB objects drive the A/B sync check.
        /// </summary>
        private ICbiManager timelineCbiManager = new CbiManager();
        /// <summary>
        /// Decodes downloaded log packets for HandleLogDownloadData and HandleFullPackageData, in
        /// its own manager instance apart from the live and replay ones.
        /// </summary>
        private ICbiManager exportCbiVarManager = new CbiManager();

        /// <summary>
        /// Maps a bit value to the text written in variable dumps, false to "0" and true to "1";
        /// filled in the constructor after the worker is started.
        /// </summary>
        private Dictionary<bool, string> DicBitValue = new Dictionary<bool, string>();

        /// <summary>
        /// Fixed alarm IDs, so the ACTIVE and CANCELED publications for one condition carry the
        /// same ID.
        /// </summary>
        private const UInt64 alarmId_SyncError = 0x2C00000000000000;
        private const UInt64 alarmId_CbiCfgVerError = 0x2800000000000000;
        private const UInt64 alarmId_CbiSoftVerError = 0x3000000000000000;

        /// <summary>
        /// Keyed by BitName and holding only table entries whose name contains "_VI" and is not
        /// "NA"; filled by Init_CBIIOxml and walked by AlarmCbiSyncVars.
        /// </summary>
        public Dictionary<string, CBIIOAlarmInfo> CBIIOAlarmConfig { get; set; }

        /// <summary>
        /// Cage address to display name from PltCabinetConfig.xml; AlarmCbiSyncVars looks up both
        /// an address and the address plus one, so both must be present.
        /// </summary>
        private Dictionary<UInt32, string> CBIIOCageName = new Dictionary<uint, string>();
        /// <summary>
        /// Read from the CBISwVersion element of CBISWConfig.xml and compared verbatim with the
        /// second word of each realtime packet's text.
        /// </summary>
        public string CbiSoftwareVersion { get; set; }
        /// <summary>
        /// Copied from CbiConfig once a timeline CBI object exists; while it is null or empty, the
        /// data-version alarm is always published as CANCELED.
        /// </summary>
        public string CbiDataVersion { get; set; }
        /// <summary>
        /// Packed form of CbiSoftwareVersion built by GetCbiSWVersion and passed to every Update
        /// call; it stays UInt32.MaxValue if parsing fails.
        /// </summary>
        public UInt32 SwVersion { get; set; }
        /// <summary>
        /// Set true by the background worker after the timeline CBIs are hooked, and set false if
        /// the constructor throws.
        /// </summary>
        public Boolean CbiPlatformInitSuccess { get; set; }

        /// <summary>
        /// Single subscriber slot for loop-code status changes; OnLoopCodeAlarmStatusChange
        /// forwards to it and drops the change when it is unset.
        /// </summary>
        public Action<Dictionary<LoopCodeAlarmInfo, bool>> OnLoopCodeAlarmStatusChangeForCsmHandle { get; set; }

        /// <summary>
        /// Subscribed to the timeline CBIA/CBIB and to the realtime CBIA/CBIB alike, so the
        /// forwarded handler may be called from more than one source.
        /// </summary>
        public void OnLoopCodeAlarmStatusChange(Dictionary<LoopCodeAlarmInfo, bool> dicLoopCodeAlarmInfos)
        {
            if (OnLoopCodeAlarmStatusChangeForCsmHandle != null)
            {
                OnLoopCodeAlarmStatusChangeForCsmHandle(dicLoopCodeAlarmInfos);
            }
        }

        /// <summary>
        /// Realtime CBIA and CBIB; AlarmCbiSyncVars reads both, so it is wired only when both
        /// lookups return an object.
        /// </summary>
        private ICbi Cbi_IOA;
        private ICbi Cbi_IOB;

        /// <summary>
        /// Timeline CBIA and CBIB, assigned on the background worker and compared by
        /// DetectCbiSyncVars.
        /// </summary>
        private ICbi _cbiA;
        private ICbi _cbiB;
        private ITimeline timeLine = null;
        /// <summary>
        /// CRC engine used by IsCbiPackage to check the 4-byte trailer of MID_LOGIC packets.
        /// </summary>
        private Crc32Calculator crc32Calc;

        private IAlarmPlatform alarmPlatform;

        /// <summary>
        /// The steps run in order: culture resources, timeline service, software version file,
        /// SwVersion, alarm platform, IO-alarm table, cage names, worker, realtime binding. Any
        /// exception is caught below, so the steps after the failing one are skipped and
        /// CbiPlatformInitSuccess is left false.
        /// </summary>
        public CbiPlatform()
        {
            try
            {
                CbiPlatformInitSuccess = false;
                crc32Calc = new Crc32Calculator();
                InitResources();
                timeLine = IoC.Get<ITimeline>();
                // Config files are resolved next to the assembly that holds CbiManager, not
                // against the working directory.
                string currentAssemblyDirectoryName = Path.GetDirectoryName(typeof(CbiManager).Assembly.Location);
                string cbiSwConfigPath = Path.Combine(currentAssemblyDirectoryName, "Config/CBISWConfig.xml");

                // A missing file, or a missing CBISwVersion element, throws here and aborts the
                // rest of the constructor.
                XElement root = XElement.Load(cbiSwConfigPath);
                CbiSoftwareVersion = root.Element("CBISwVersion").Value;

                // Must follow the read above, since GetCbiSWVersion parses CbiSoftwareVersion.
                GetCbiSWVersion();
                alarmPlatform = IoC.Get<IAlarmPlatform>();

                #region 读取CBIIOAlarmsIndex.xml配置文件.
                Init_CBIIOxml();
                #endregion

                #region 读取PltCabinetConfig.xml配置
                Init_CBIIOCageName();
                #endregion

                log.ErrorFormat("Init CbiPlatform.xml sucess");

                #region 启一个线程监视联锁的同步信息.
                // The timeline lookups block until that manager is ready, so they run on a worker
                // thread; the loop exits after one pass once the manager field is non-null.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (s, e) =>
                {
                    while (true)
                    {
                        if (timelineCbiManager != null)
                        {
                            // Blocks here, polling every 100 ms, until the timeline manager
                            // reports success.
                            _cbiA = GetTimelineCbiById("CBIA");
                            _cbiB = GetTimelineCbiById("CBIB");

                            if (_cbiA != null)
                            {
                                // Both systems raise CbiStartDetectSync into the same handler,
                                // which compares A with B whenever either side asks.
                                _cbiA.CbiStartDetectSync += DetectCbiSyncVars;
                                _cbiA.OnLoopCodeAlarmHandle_CSM += OnLoopCodeAlarmStatusChange;
                                this.CbiDataVersion = CbiConfig.CbiDataVersion;
                            }
                            if (_cbiB != null)
                            {
                                _cbiB.CbiStartDetectSync += DetectCbiSyncVars;
                                _cbiB.OnLoopCodeAlarmHandle_CSM += OnLoopCodeAlarmStatusChange;
                                this.CbiDataVersion = CbiConfig.CbiDataVersion;
                            }
                            // Set even when one or both lookups returned null.
                            CbiPlatformInitSuccess = true;
                            break;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                };
                bw.RunWorkerAsync("CCS");

                #endregion
                
                // Keys used by HandleFullPackageData to print bit values.
                DicBitValue.Add(false, "0");
                DicBitValue.Add(true, "1");

                #region  监控CBIIn旗子.
                // Called on the constructing thread, so construction waits until the realtime
                // manager is ready.
                Cbi_IOA = GetRealtimeCbiById("CBIA");
                Cbi_IOB = GetRealtimeCbiById("CBIB");
                // The VIO alarm handler reads both A and B, so nothing here is wired when either
                // lookup fails.
                if (Cbi_IOA != null && Cbi_IOB != null)
                {
                    // Only A raises the VIO check; AlarmCbiSyncVars then compares A's inputs with
                    // B's.
                    Cbi_IOA.CbiAlarm_VIO += AlarmCbiSyncVars;
                    // Loop-code packets are decoded only for live data.
                    Cbi_IOA.OnLoopCodeAlarmHandle_CSM += OnLoopCodeAlarmStatusChange;
                    Cbi_IOB.OnLoopCodeAlarmHandle_CSM += OnLoopCodeAlarmStatusChange;
                }
                else
                {
                    log.ErrorFormat("CBI_IOA or CBI_IOB is null");
                }
                #endregion
                log.WarnFormat("cbiPlatForm init sucess __________");
            }
            catch (System.Exception e)
            {
                log.ErrorFormat("CbiPlatform got an exception:{0}\n{1}",e.Message,e.StackTrace);
                CbiPlatformInitSuccess = false;//初始化失败 
            }
        }

        /// <summary>
        /// Builds CBIIOAlarmConfig from every IOAlarm element. A repeated name is logged and the
        /// first entry wins. Attribute values must be decimal unsigned numbers; a missing attribute
        /// or a bad number throws, and the catch keeps the entries added so far. The dictionary is
        /// created before the file is read, so AlarmCbiSyncVars sees an empty table rather than
        /// null when loading fails.
        /// </summary>
        private void Init_CBIIOxml()
        {
            try
            {
                CBIIOAlarmConfig = new Dictionary<string, CBIIOAlarmInfo>();
                string rootFolder = Path.GetDirectoryName(typeof(CbiManager).Assembly.Location);
                string cbiTableIndexPath = Path.Combine(rootFolder, "Config/CBIIOAlarmsIndex.xml");
                XElement root = XElement.Load(cbiTableIndexPath);
                string bitname = "";
                int recordnum = 0;
                if (root.Descendants("IOAlarm") != null)
                {
                    foreach (var element in root.Descendants("IOAlarm"))
                    {
                        if (element.Attribute("BitName") != null)
                        {
                            bitname = element.Attribute("BitName").Value;
                            if (bitname != "NA" && bitname.Contains("_VI"))
                            {
                                if (!CBIIOAlarmConfig.ContainsKey(bitname))
                                {
                                    CBIIOAlarmInfo bitElement;
                                    bitElement.CageAddress = Convert.ToUInt32(element.Attribute("CageAddress").Value);
                                    bitElement.BoardType = element.Attribute("BoardType").Value;
                                    bitElement.BitId = Convert.ToUInt32(element.Attribute("BitId").Value);
                                    // The table spells this attribute "BordNum".
                                    bitElement.BoardNum = Convert.ToUInt32(element.Attribute("BordNum").Value);
                                    bitElement.Index = Convert.ToUInt32(element.Attribute("Index").Value);
                                    CBIIOAlarmConfig.Add(bitname, bitElement);
                                    ++recordnum;
                                }
                                else
                                {
                                    log.ErrorFormat("something ERROR in CBIIIOAlarmsIndex.xml  BitName {0}", bitname);
                                }
                            }
                        }
                    }
                }
                else
                {
                    log.ErrorFormat("read errror in CBIIIOAlarmsIndex.xml");
                }
                // recordnum counts the names added, not the elements read.
                log.ErrorFormat("CBIIIO record bitName num {0}", recordnum); 
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CBI init CBIIOxml error ex.message {0} ex.trace {1}", ex.Message, ex.StackTrace); 
            }
        }
        
        private void Init_CBIIOCageName()
        {
            try
            {
                string rootFolder = Path.GetDirectoryName(typeof(CbiManager).Assembly.Location);
                string cageTableIndexPath = Path.Combine(rootFolder, "../BiStar/Config/PltCabinetConfig.xml");
                XElement root = XElement.Load(cageTableIndexPath);
                if (root.Elements("Cage") != null)
                {
                    var cageinfoTable = root.Descendants("Cage");
                    if (cageinfoTable != null)
                    {
                        foreach (var element in cageinfoTable)
                        {
                            UInt32 cageAddr = Convert.ToUInt32(element.Attribute("CageAddr").Value);
                            if (!CBIIOCageName.ContainsKey(cageAddr))
                            {
                                if (element.Attribute("CageType").Value != "B" && element.Attribute("CageType").Value != "I")
                                {
                                    string cageName = element.Attribute("DisplayName").Value;
                                    // DisplayName needs at least three space-separated words; the
                                    // last characters of the third and second words fill the two
                                    // slots of the name, so "Cage Ext1 SysA" gives "A系扩展机笼1".
                                    // Fewer words throw, which ends the load for the remaining
                                    // cages.
                                    string extenNum = cageName.Split(' ').ElementAt(1);
                                    string extenSystem = cageName.Split(' ').ElementAt(2);
                                    string realCageName = string.Format("{0}系扩展机笼{1}", extenSystem.Substring(extenSystem.Length - 1), extenNum.Substring(extenNum.Length - 1));
                                    CBIIOCageName.Add(cageAddr, realCageName);
                                }
                                else if (element.Attribute("CageType").Value == "B")
                                {
                                    // Compares the raw attribute text, so an address written as
                                    // "02" gets no name even though it parses to 2.
                                    if (element.Attribute("CageAddr").Value == "2")
                                    {
                                        CBIIOCageName.Add(2, "A系主机笼");
                                    }
                                    else if (element.Attribute("CageAddr").Value == "3")
                                    {
                                        CBIIOCageName.Add(3, "B系主机笼");
                                    }
                                }
                                else
                                {
                                    log.ErrorFormat("Unknown CageType {0} in PltCabinetConfig.xml", element.Attribute("CageType").Value);
                                }
                            }
                        }
                    }
                }
                else
                {
                    log.ErrorFormat("error in CBI find PltCabinetConfig.xml");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("error in init CBIIOCageName ex.message {0} ex.strace {1}", e.Message, e.StackTrace);
            }
        }
      
        private void GetCbiSWVersion()
        {
            SwVersion = UInt32.MaxValue;
            try
            {
                UInt32 Major = 0;
                UInt32 Minor = 0;
                UInt32 Revise = 0;
                UInt32 Debug = 0;
                UInt32 CrcCheck = 0;
                List<string> versionList = CbiSoftwareVersion.Split('_').ToList();
                if (versionList.Count == 2)
                {
                    //获取crc校验
                    CrcCheck = Convert.ToUInt32(versionList.LastOrDefault());
                }
                //获取主次修调
                List<string> FindVersionList = versionList.FirstOrDefault().Split('.').ToList();
                if (FindVersionList.Count == 4)
                {
                    Major = Convert.ToUInt32(FindVersionList.ElementAt(0));
                    Minor = Convert.ToUInt32(FindVersionList.ElementAt(1));
                    Revise = Convert.ToUInt32(FindVersionList.ElementAt(2));
                    Debug = Convert.ToUInt32(FindVersionList.ElementAt(3));
                }
                SwVersion = (Major << 28) + (Minor << 24) + (Revise << 16) + (Debug << 8) + CrcCheck;
            }
            catch (System.Exception e)
            {
                log.ErrorFormat("{0}/r/n{1}", e.StackTrace, e.Message);
            }
        }

        /// <summary>
        /// Busy-waits in 100 ms steps, with no timeout, until the timeline manager reports success,
        /// then looks up by id; the three lookups below follow the same pattern against their own
        /// manager.
        /// </summary>
        public ICbi GetTimelineCbiById(string id)
        {
            while (true)
            {
                if (timelineCbiManager.CbiManagerInitSuccess)
                    break;

                Thread.Sleep(100);
            }
            return timelineCbiManager.GetCbiById(id);
        }

        /// <summary>
        /// Same wait as GetTimelineCbiById, then a lookup by packet source.
        /// </summary>
        public ICbi GetTimelineCbiBySource(string source)
        {
            while (true)
            {
                if (timelineCbiManager.CbiManagerInitSuccess)
                    break;

                Thread.Sleep(100);
            }
            return timelineCbiManager.GetCbiBySource(source);
        }

        /// <summary>
        /// Waits on the realtime manager; the constructor cannot finish until this returns.
        /// </summary>
        public ICbi GetRealtimeCbiById(string id)
        {
            while (true)
            {
                if (realtimeCbiManager.CbiManagerInitSuccess)
                    break;

                Thread.Sleep(100);
            }
            return realtimeCbiManager.GetCbiById(id);
        }

        /// <summary>
        /// Same wait on the realtime manager, then a lookup by packet source.
        /// </summary>
        public ICbi GetRealtimeCbiBySource(string source)
        {
            while (true)
            {
                if (realtimeCbiManager.CbiManagerInitSuccess)
                    break;

                Thread.Sleep(100);
            }
            return realtimeCbiManager.GetCbiBySource(source);
        }

        #region 报文过滤
        /// <summary>
        /// Builds a new predicate on each read; it accepts a message exactly when IsCbiPackage
        /// does.
        /// </summary>
        public override Predicate<IMessage> Filter
        {
            get
            {
                return new Predicate<IMessage>((v) =>
                {
                    return IsCbiPackage(v);
                });
            }
        }

        /// <summary>
        /// Accepts only the five listed package types coming from MID_LOGIC, and only when the
        /// CRC32 held in the last four bytes, read little-endian, matches the CRC32 of the bytes
        /// before it computed from an initial value of 0. A listed type from another module, a
        /// mismatch or any exception yields false; a binary shorter than four bytes gives a
        /// negative length, whose allocation throws and so is rejected.
        /// </summary>
        public bool IsCbiPackage(IMessage message)
        {
            bool ret = false;
            switch ((PackageType)message.Type)
            {
                case PackageType.CPT_REQ_FULL_SYS_VAR_VALUE:
                case PackageType.CPT_RPL_FULL_SYS_VAR_VALUE:
                case PackageType.CPT_SET_PART_SYS_VAR_VALUE:
                case PackageType.CPT_RPL_ACK_PART_SYS_VAR_VALUE:
                case PackageType.CPT_REQ_ALL_CODE_DATA_VALUE:
                    ret = true;
                    break;
                default:
                    ret = false;
                    break;
            }
            if (ret && message.Module == (uint)ModuleId.MID_LOGIC)
            {
                try
                {
                    // The length excludes the trailing CRC word.
                    int length = message.Binary.Length - 4;
                    Byte[] data = new Byte[length];
                    Buffer.BlockCopy(message.Binary, 0, data, 0, length);
                    //获取crc校验位
                    UInt32 crcValue;
                    RawSerializer.RawDeserialize(message.Binary, length, out crcValue, SerializerEndian.Little);

                    //重新生成数据，计算数据的CRC校验值
                    UInt32 CrcInitialValue = 0;
                    UInt32 crcCalcValue = crc32Calc.GenCrc32(CrcInitialValue, data, 0, (uint)length);
                    if (crcCalcValue != crcValue)
                    {
                        ret = false;
                        log.WarnFormat("Cbi Log CRC Error: crcCalcValue = 0x{0:X}, crcValue = 0x{1:X}, length = {2}, Cycle = {3}, Source = {4}, Type = {5}, Binary = {6}", crcCalcValue, crcValue, length, message.Cycle, message.Source, message.Type, message.BinaryString);
                    }
                    else
                    {
                        ret = true;
                    }
                }
                catch (Exception ex)
                {
                    ret = false;
                    log.ErrorFormat("{0}\r\n{1}", ex.Message, ex.StackTrace);
                }
            }
            else
            {
                ret = false;
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Drops the 4-byte CRC trailer and hands the rest to the CBI object for the packet's
        /// source, flagged as realtime. If the message text is present it is checked against the
        /// expected versions: two space-separated words are the data version then the software
        /// version, and one word is a data version only. Each check publishes its alarm on every
        /// such packet, CANCELED on a match and ACTIVE otherwise. Exceptions are logged and
        /// swallowed.
        /// </summary>
        public override void OnRealtimeMessageArrive(IMessage msg)
        {
        
            try
            {
                ICbi cbi = realtimeCbiManager.GetCbiBySource(msg.Source);
                int length = msg.Binary.Length - 4;
                // A packet of four bytes or fewer carries no payload and is ignored.
                if (length > 0)
                {
                    Byte[] binary = new Byte[length];
                    Buffer.BlockCopy(msg.Binary, 0, binary, 0, length);

                    if (cbi != null)
                    {
                        bool isRealtime = true;
                        cbi.Update(binary, isRealtime, timeLine.IsReplayEnabled, SwVersion);

           
                        if(msg.Text!=null &&msg.Text!=string.Empty)
                        {
                            string[] CbiVersion = msg.Text.Split(' ');
                            // Text with three or more words matches neither branch and raises no
                            // version alarm.
                            if (CbiVersion.Length == 2)
                            {
                                //判断数据版本接口
                                Model.Alarm alarm = new Model.Alarm();
                                // An unknown expected data version counts as a match, so no ACTIVE
                                // alarm is raised before CbiDataVersion is set.
                                if (CbiVersion[0].Equals(this.CbiDataVersion)||string.IsNullOrEmpty(this.CbiDataVersion))
                                {
                                    alarm.AlarmId = alarmId_CbiCfgVerError;
                                    alarm.ActiveTime = DateTime.Now;
                                    alarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                                    alarm.AlarmLevel = AlarmLevel.Level_2;
                                    alarm.AlarmStatus = AlarmStatus.CANCELED;
                                    alarm.Description = string.Format("({0}|{1}|{2})", "CBIRK_CBICfgVerErrFormat", this.CbiDataVersion, CbiVersion[0]);
                                }
                                else
                                {
                                    alarm.AlarmId = alarmId_CbiCfgVerError;
                                    alarm.ActiveTime = DateTime.Now;
                                    alarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                                    alarm.AlarmLevel = AlarmLevel.Level_2;
                                    alarm.AlarmStatus = AlarmStatus.ACTIVE;
                                    alarm.Description = string.Format("({0}|{1}|{2})", "CBIRK_CBICfgVerErrFormat", this.CbiDataVersion, CbiVersion[0]);
                                }
                                alarmPlatform.OnPublishAlarm(alarm);

                                //判断软件版本是否正确.
                                Model.Alarm Softalarm = new Model.Alarm();
                                // Unlike the data version, an empty expected software version is
                                // not treated as a match.
                                if (CbiVersion[1].Equals(this.CbiSoftwareVersion))
                                {
                                    Softalarm.AlarmId = alarmId_CbiSoftVerError;
                                    Softalarm.ActiveTime = DateTime.Now;
                                    Softalarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                                    Softalarm.AlarmLevel = AlarmLevel.Level_2;
                                    Softalarm.AlarmStatus = AlarmStatus.CANCELED;
                                    Softalarm.Description = string.Format("({0}|{1}|{2})", "CBIRK_CBISoftVerErrFormat", this.CbiSoftwareVersion, CbiVersion[1]);
                                }
                                else
                                {
                                    Softalarm.AlarmId = alarmId_CbiSoftVerError;
                                    Softalarm.ActiveTime = DateTime.Now;
                                    Softalarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                                    Softalarm.AlarmLevel = AlarmLevel.Level_2;
                                    Softalarm.AlarmStatus = AlarmStatus.ACTIVE;
                                    Softalarm.Description = string.Format("({0}|{1}|{2})", "CBIRK_CBISoftVerErrFormat", this.CbiSoftwareVersion, CbiVersion[1]);
                                }
                                alarmPlatform.OnPublishAlarm(Softalarm);
                            }
                            else if (CbiVersion.Length == 1)//20190305兼容旧版本发送数据.
                            {
                                // Single-word text runs only the data version check and leaves the
                                // software version alarm untouched.
                                Model.Alarm alarm = new Model.Alarm();
                                if (CbiVersion[0].Equals(this.CbiDataVersion) || string.IsNullOrEmpty(this.CbiDataVersion))
                                {
                                    alarm.AlarmId = alarmId_CbiCfgVerError;
                                    alarm.ActiveTime = DateTime.Now;
                                    alarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                                    alarm.AlarmLevel = AlarmLevel.Level_2;
                                    alarm.AlarmStatus = AlarmStatus.CANCELED;
                                    alarm.Description = string.Format("({0}|{1}|{2})", "CBIRK_CBICfgVerErrFormat", this.CbiDataVersion, CbiVersion[0]);
                                }
                                else
                                {
                                    alarm.AlarmId = alarmId_CbiCfgVerError;
                                    alarm.ActiveTime = DateTime.Now;
                                    alarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                                    alarm.AlarmLevel = AlarmLevel.Level_2;
                                    alarm.AlarmStatus = AlarmStatus.ACTIVE;
                                    alarm.Description = string.Format("({0}|{1}|{2})", "CBIRK_CBICfgVerErrFormat", this.CbiDataVersion, CbiVersion[0]);
                                }
                                alarmPlatform.OnPublishAlarm(alarm);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                log.ErrorFormat("on realtimeline exception ex.message {0} ex.strace {1}", e.Message, e.StackTrace);
            }
        }

        //根据不同的信息ID构造不同的ALARMID
        private UInt64 CbiSyncVarsAlarmId(uint bitIndex, uint BoardNum, uint cageAddr, uint Index)
        {
            // Packs the bit into one ID, with bitIndex at bit 59, BoardNum at bit 42, cageAddr at
            // bit 34 and Index at bit 8, plus fixed constants. For bit 0, board 1, cage 2 and
            // index 3: 0x0FFC000000000000 + 0x0000040000000000 + 0x0000000800000000 +
            // 0x0000000200000000 + 0x300 + 0x40 = 0x0FFC040A00000340. The same inputs always give
            // the same ID, which lets the CANCELED alarm match the ACTIVE one.
            return ((UInt64)bitIndex << 59) + (UInt64)0x0FFC000000000000 + ((UInt64)BoardNum << 42) + ((UInt64)cageAddr << 34) + ((UInt64)0x2 << 32) + ((UInt64)Index << 8) + (UInt64)0x40;
        }

        /// <summary>
        /// Runs when realtime CBIA raises CbiAlarm_VIO and compares each configured _VI input
        /// between A and B. A difference publishes an ACTIVE Level 3 alarm only when isActiveAlarm
        /// is false; equal values always publish CANCELED; a difference while isActiveAlarm is true
        /// publishes nothing. A name missing from B, or a cage address without a name for it or for
        /// the next address, throws, and the catch ends the pass over the remaining names.
        /// </summary>
        private void AlarmCbiSyncVars(bool isActiveAlarm)
        {
            try
            {
                foreach (var bitName in CBIIOAlarmConfig.Keys)
                {
                    //由于增加了SRB_VI,ID_VI两个吓障.
                    if(bitName.Contains("SRB_VI")||bitName.Contains("ID_VI"))
                    {
                        continue;
                    }
                    UInt64 alarmIdNum = CbiSyncVarsAlarmId(CBIIOAlarmConfig[bitName].BitId, CBIIOAlarmConfig[bitName].BoardNum, CBIIOAlarmConfig[bitName].CageAddress, CBIIOAlarmConfig[bitName].Index);
                    // Only A's dictionary is checked for the name; B's is indexed directly.
                    if (Cbi_IOA.DicCurrentVIVars.ContainsKey(bitName))
                    {
                        if (Cbi_IOA.DicCurrentVIVars[bitName] != Cbi_IOB.DicCurrentVIVars[bitName] && !isActiveAlarm)
                        {
                            United.DM.Model.Alarm ioAlarm = new Model.Alarm();
                            ioAlarm.AlarmId = alarmIdNum;
                            ioAlarm.AlarmStatus = AlarmStatus.ACTIVE;
                            ioAlarm.AlarmLevel = AlarmLevel.Level_3;
                            ioAlarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                            ioAlarm.ActiveTime = DateTime.Now;
                            // The description is a parenthesised, pipe-separated list of resource
                            // keys and values; the cage shown is the pair at CageAddress and
                            // CageAddress+1, and the bit number is BitId+1, so a BitId of 0
                            // appears as 1.
                            ioAlarm.Description = string.Format("({0}|({1})\n|({2})|({3})\n|({4})|{5}\n|({6})|{7}\n|({8})|{9}\n|({10})|{11}\n|({12})|({13}))",
                                "GENRK_CbiIOSyncError",
                                "GENRK_CbiIOSyncError_ala",
                                "GENRK_CageName",
                                CBIIOCageName[CBIIOAlarmConfig[bitName].CageAddress] + "、" + CBIIOCageName[CBIIOAlarmConfig[bitName].CageAddress + 1],
                                "GENRK_BoardType",
                                CBIIOAlarmConfig[bitName].BoardType,
                                "GENRK_BoardId",
                                CBIIOAlarmConfig[bitName].BoardNum,
                                "GENRK_BitId",
                                CBIIOAlarmConfig[bitName].BitId + 1,
                                "GENRK_BitName",
                                bitName, "GENRK_FalutDescription",
                                string.Format("输入码位采集不一致：A系采集为{0}，B系采集为{1}",
                                Convert.ToUInt32(Cbi_IOA.DicCurrentVIVars[bitName]),
                                Convert.ToUInt32(Cbi_IOB.DicCurrentVIVars[bitName])));
                            alarmPlatform.OnPublishAlarm(ioAlarm);
                        }
                        else if (Cbi_IOA.DicCurrentVIVars[bitName] == Cbi_IOB.DicCurrentVIVars[bitName])
                        {
                            United.DM.Model.Alarm ioAlarm = new Model.Alarm();
                            ioAlarm.AlarmId = alarmIdNum;
                            ioAlarm.AlarmStatus = AlarmStatus.CANCELED;
                            ioAlarm.AlarmLevel = AlarmLevel.Level_3;
                            ioAlarm.AlarmType = AlarmType.AFFECT_PRODUCT_ONLY;
                            ioAlarm.ActiveTime = DateTime.Now;
                            // Same text as the ACTIVE alarm, including the mismatch wording, with
                            // the status set to CANCELED.
                            ioAlarm.Description = string.Format("({0}|({1})\n|({2})|({3})\n|({4})|{5}\n|({6})|{7}\n|({8})|{9}\n|({10})|{11}\n|({12})|({13}))",
                                "GENRK_CbiIOSyncError",
                                "GENRK_CbiIOSyncError_ala",
                                "GENRK_CageName",
                                CBIIOCageName[CBIIOAlarmConfig[bitName].CageAddress] + "、" + CBIIOCageName[CBIIOAlarmConfig[bitName].CageAddress + 1],
                                "GENRK_BoardType",
                                CBIIOAlarmConfig[bitName].BoardType,
                                "GENRK_BoardId",
                                CBIIOAlarmConfig[bitName].BoardNum,
                                "GENRK_BitId",
                                CBIIOAlarmConfig[bitName].BitId + 1,
                                "GENRK_BitName",
                                bitName,
                                "GENRK_FalutDescription",
                               string.Format("输入码位采集不一致：A系采集为{0}，B系采集为{1}",
                                Convert.ToUInt32(Cbi_IOA.DicCurrentVIVars[bitName]),
                                Convert.ToUInt32(Cbi_IOB.DicCurrentVIVars[bitName])));
                            alarmPlatform.OnPublishAlarm(ioAlarm);
                        }
                    }
                    else
                    {
                        log.ErrorFormat("unknown bit name {0}", bitName);
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("somethin error in AlarmCbiSyncVars ex.message {0} ex.strace {1}", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Ignored unless replay is enabled; otherwise it mirrors the realtime path into the
        /// timeline manager with isRealtime false, but with no version checks and no try block, so
        /// an exception from Update reaches the caller.
        /// </summary>
        public override void OnTimelineMessageArrive(IMessage msg)
        {
            if (!timeLine.IsReplayEnabled)
                return;

            ICbi cbi = timelineCbiManager.GetCbiBySource(msg.Source);
            int length = msg.Binary.Length - 4;
            if (length > 0)
            {
                Byte[] binary = new Byte[length];
                Buffer.BlockCopy(msg.Binary, 0, binary, 0, length);

                if (cbi != null)
                {
                    bool isRealtime = false;
                    cbi.Update(binary, isRealtime, timeLine.IsReplayEnabled, SwVersion);
                }
            }
        }

        /// <summary>
        /// Accepts only packets whose first byte is 81 or 82, strips the 4-byte trailer and passes
        /// the payload and the server time to the export CBI for the source. A null binary returns
        /// early; an empty one throws on the first-byte check.
        /// </summary>
        public void HandleLogDownloadData(IMessage msg)
        {
            if (msg.Binary == null)
            {
                return;
            }

            if (msg.Binary[0] != 81 && msg.Binary[0] != 82)
            {
                return;
            }

            ICbi cbi = exportCbiVarManager.GetCbiBySource(msg.Source);

            int length = msg.Binary.Length - 4;
            if (length > 0)
            {
                Byte[] binary = new Byte[length];
                Buffer.BlockCopy(msg.Binary, 0, binary, 0, length);

                if (cbi != null)
                {
                    cbi.UpdateCbiVar(binary, SwVersion, msg.ServerTime);
                }
            }
        }
        /// <summary>
        /// 处理报文全集，特殊处理A/B系数据，一起解析看CBI包是A系还是B系
        /// </summary>
        /// <param name="objList">报文集</param>
        /// <returns>key:CBIA/CBIB,value:报文详情</returns>
        public Dictionary<string, string> HandleFullPackageData(List<object> objList)
        {
            // Feeds each message whose first byte is 81 into its export CBI through
            // UpdateFirstCbiVar, then dumps the variables of the CBI from the last such message.
            // Returns an empty dictionary if no message qualified or the last source had no CBI;
            // otherwise it holds one entry, the dump text keyed by the SRA/SRB decision below.
            Dictionary<string, string> _ret = new Dictionary<string, string>();

            ICbiVar[] cbiVar = null;
            ICbi cbi = null;

            foreach (var obj in objList)
            {
                if (obj is IMessage)
                {
                    var msg = obj as IMessage;
                    // Objects that are not IMessage and other first bytes are skipped; cbi keeps
                    // the object from the latest match.
                    if (msg.Binary != null && msg.Binary[0] == 81)
                    {
                        if (msg.Binary != null)
                        {
                            //获得解析数据的cbi对象
                            cbi = exportCbiVarManager.GetCbiBySource(msg.Source);

                            int length = msg.Binary.Length - 4;
                            if (length > 0)
                            {
                                Byte[] binary = new Byte[length];
                                Buffer.BlockCopy(msg.Binary, 0, binary, 0, length);

                                if (cbi != null)
                                {
                                    cbi.UpdateFirstCbiVar(binary, SwVersion);
                                }
                            }
                        }
                    }//end if.
                }//end if.
            }

            if (cbi == null)
            {
                return _ret;
            }

            cbi.ResetVarChanged();
            //以上解析码室
            //下 解析signal
            cbiVar = cbi.GetAllVarArray();

            //case: 解析所抓的报文为A系还是B系
            if (cbiVar != null)
            {
                string CbiData = string.Empty;
                string SignalData = string.Empty;
                string CbiFlagA = string.Empty;
                string CbiFlagB = string.Empty;

                for (int i = 0; i < cbiVar.Length; i++)
                {
                    if (cbiVar[i].Id == "SRA")
                    {
                        // Value is used as a bool key, so it maps to "0" or "1".
                        CbiFlagA=DicBitValue[cbiVar[i].Value];
                    }
                    if (cbiVar[i].Id == "SRB")
                    {
                        CbiFlagB = DicBitValue[cbiVar[i].Value];
                    }
                    // Each line reads like "1. SRA=1 " plus CRLF, numbered from 1 in array order.
                    SignalData += string.Format("{0}. {1}={2} \r\n", i + 1, cbiVar[i].Id, DicBitValue[cbiVar[i].Value]);
                }
                //判断数据所拼字段是否有上下断签发生.
                if (CbiFlagA == "1" && CbiFlagB == "0")
                {
                    // SRA=1 with SRB=0 yields key "1"; SRA=0 with SRB=1 yields key "0", since the
                    // next branch also copies CbiFlagA.
                    CbiData = CbiFlagA;
                }
                else if (CbiFlagA == "0" && CbiFlagB == "1")
                {
                    CbiData = CbiFlagA;
                }
                else
                {
                     // Equal flags, or a flag missing from the dump, yield key "2" and show a
                     // modal message box on the calling thread.
                     CbiData="2";
                     MessageBox.Show("Error : 从数据里面不能区分主备系");
                }
                _ret.Add(CbiData, SignalData);
            }
            return _ret;
        }

        #region 属性

        public string Name
        {
            get
            {
                return "CBI功能平台";
            }
        }
        //检测Cbi同步性
        private void DetectCbiSyncVars()
        {
            // A and B are compared only when the timeline manager gave both.
            if (_cbiA == null || _cbiB == null) return;
            // Compares A and B position by position over the values of their current and previous
            // sync snapshots. A position passes if either of A's current or previous values equals
            // either of B's, which allows one side to be one update ahead. The length comes from
            // A's current snapshot, so the other three arrays must hold at least as many entries
            // in the same order.
            var CurrACbiData = _cbiA.DicCurrentSyncDetectVars.Values.ToArray();
            var LastACbiData = _cbiA.DicLastSyncDetectVars.Values.ToArray();
            var CurrBCbiData = _cbiB.DicCurrentSyncDetectVars.Values.ToArray();
            var LastBCbiData = _cbiB.DicLastSyncDetectVars.Values.ToArray();
            var len = CurrACbiData.Length;
            bool isEqual = true;
            for (int i = 0; i < len; i++)
            {
                if ((CurrACbiData[i] == CurrBCbiData[i] || CurrACbiData[i] == LastBCbiData[i] ||LastACbiData[i] == CurrBCbiData[i]||LastACbiData[i] == LastBCbiData[i]))
                {
                    continue;
                }
                else
                {
                    isEqual = false;
                    break;
                }
            }
            // Publishes on every call, ACTIVE Level 1 on a mismatch and CANCELED otherwise, both
            // under the single sync alarm ID.
            if (!isEqual)
            {
                log.Error("联锁A、B系不同步");
                var synAlarm = new Model.Alarm { AlarmId = alarmId_SyncError, AlarmStatus = AlarmStatus.ACTIVE, AlarmLevel = AlarmLevel.Level_1, AlarmType = AlarmType.AFFECT_PRODUCT_ONLY, ActiveTime = DateTime.Now, Description = "CBIRK_CbiSyncError" };
                alarmPlatform.OnPublishAlarm(synAlarm);
            }
            else
            {
                var synAlarm = new Model.Alarm { AlarmId = alarmId_SyncError, AlarmStatus = AlarmStatus.CANCELED, AlarmLevel = AlarmLevel.Level_1, AlarmType = AlarmType.AFFECT_PRODUCT_ONLY, ActiveTime = DateTime.Now, Description = "CBIRK_CbiSyncError" };
                alarmPlatform.OnPublishAlarm(synAlarm);
            }

        }
        #endregion
        #region 切换语言接口
        /// <summary>
        /// Registers the two resource dictionaries with the language service when one is available;
        /// the constructor calls it first, so culture and resourcesList are set before anything
        /// else.
        /// </summary>
        private void InitResources()
        {
            culture = IoC.Get<ILanguage>();
            resourcesList = new List<String>
		    {
		        "United.DM.SDM.CbiPlatform;component/Resources/zh-CN.xaml",
                  "United.DM.SDM.CbiPlatform;component/Resources/en-US.xaml"
		    };
            if (culture != null)
            {
                culture.AddViewModelResource(this);
            }
        }
        #endregion
        #region ICulturable Members
        /// <summary>
        /// Set by InitResources; when it is null, registration with the language service is
        /// skipped.
        /// </summary>
        public ILanguage culture
        {
            get;
            set;
        }

        public List<string> resourcesList
        {
            get;
            set;
        }
        public void culture_CultureChanged(string info)
        {
        }
        #endregion

        #region Resources


        public ResourceDictionary Resources { get; set; }
        #endregion

        /// <summary>
        /// Prefix shared by the resource keys this class puts in alarm descriptions, such as
        /// CBIRK_CbiSyncError.
        /// </summary>
        public string KeyHeader { get { return "CBIRK"; } }

        public ICulturable Culturable
        {
            get { return this; }
        }

        /// <summary>
        /// Called by MEF once imports are satisfied; adds this instance to the key-parameter
        /// manager's culture providers.
        /// </summary>
        public void OnImportsSatisfied()
        {
            AnalyzeKeyParaManager.AddCultureProviderOjbect(this);
        }
    }
}
