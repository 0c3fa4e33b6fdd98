/*
 * Decodes binary frames from an interlocking source into a table of boolean variables addressed by
 * bit position, and turns their changes into events, alarms, database records and replay text.
 * Update picks a header layout by software version, then routes the body by message type to the
 * full-data, change-data, error or loop-code-alarm handler. For the CBIA and CBIB sources in
 * realtime mode, the decoding thread copies changed variables into a queue that one background
 * thread drains into database records. HMI host and backup changes go into a second queue, which
 * another background thread publishes as alarms. Loop-code alarms live in a monitor-guarded
 * dictionary that is seeded from the active-alarm table, set active when reported and cleared
 * after 5 seconds without a report. UpdateFirstCbiVar and UpdateCbiVar replay recorded frames: the
 * first only sets values, while the second builds change text for TransDataToLogDownload.
 */
namespace United.DM.SDM.CbiPlatform
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
	using System.Xml.Linq;
	using System.Threading;
	using System.Diagnostics;

	using Caliburn.Micro;
	using log4net;
	using ILog = log4net.ILog;
	using LogManager = log4net.LogManager;
	using United.DM.Framework;
	using United.DM.Framework.Contract;
	using United.DM.Model;
	using United.DM.Contract;
	using United.DM.Framework.Util;
	using System.Collections.Concurrent;

	/// <summary>
	/// State is shared between the caller of Update and the two threads the constructor starts.
	/// cbiVarQueue, hmiMainAlarmQueue and DicLoopCodeAlarmInfos are locked where they are touched;
	/// the other per-variable dictionaries are each used from a single thread.
	/// </summary>
	[Export(typeof(ICbi))]
	public class Cbi : PropertyChangedBase, ICbi
	{
		/// <summary>
		/// Memo of tree nodes already built during one GetLogicTree call, keyed by variable, so a
		/// variable reached along two paths shares one node. It is cleared before the Pre part and
		/// again before the After part, so the two parts never share nodes.
		/// </summary>
		private System.Collections.Generic.Dictionary<ICbiVar, ILogicTreeNode> _nodeTemps = new System.Collections.Generic.Dictionary<ICbiVar, ILogicTreeNode>();
		private byte[] scpBufferContent = null;
		/// <summary>
		/// Key of the variable that gates HMI role alarms in ProcessHmiMainStatusChangeAlarm; the
		/// indexer there throws if the variable list lacks it.
		/// </summary>
		public const string cbiACageMainFlag = "SRA_VOI";
		private static readonly string SCP_DATA_FOLD = "ScpDateFold";
		private static readonly int MAX_BUF_LEN = 32 * 1024;
		private const string HmiA = "HMIA";
		private const string HmiB = "HMIB";
		private const string DisAgree = "DISAGREE";
		/// <summary>
		/// Tag that fills the top byte of every loop-code alarm id; GetLoopCodeAlarmId adds the
		/// fault type and loop id below it, and the constructor tests for it when reloading active
		/// alarms.
		/// </summary>
		private const ulong alarmId_LoopCodeError = 0x42UL << 56;

		/// <summary>
		/// Resolved through IoC while fields initialise, so the container must already hold
		/// IDataAccessManager when a Cbi is created.
		/// </summary>
		private INewDataAccess sdmDataAccess = IoC.Get<IDataAccessManager>().GetDataAccess();
		/// <summary>
		/// Turns a bit into the text "0" or "1" for status strings such as "0--&gt;1"; filled in
		/// the constructor.
		/// </summary>
		private Dictionary<Boolean,string> DicBitValue = new Dictionary<bool, string>();
		/// <summary>
		/// Per system variable, the time of its last recorded change, so the next change can write
		/// how long the old value lasted.
		/// </summary>
		private Dictionary<string, DateTime> DicCBISysVarStartTime = new Dictionary<string, DateTime>();
		/// <summary>
		/// Last value written to the database per system variable; a record is written only when
		/// the new value differs.
		/// </summary>
		private Dictionary<string, Boolean> DicCBISysVarValue = new Dictionary<string, Boolean>();
		private List<string> CollectVariableList = new List<string>();
		/// <summary>
		/// Start time and last value of each DI variable, used only on the writer thread by
		/// ProcessCollectVariableAndWriteToDB.
		/// </summary>
		private Dictionary<string, DateTime> DicCBICollectVarStartTime = new Dictionary<string, DateTime>();
		private Dictionary<string, Boolean> DicCBICollectVarValue = new Dictionary<string, Boolean>();
		private List<string> OutputVariableList = new List<string>();
		/// <summary>
		/// Start time and last value of each DO variable, used only on the writer thread by
		/// ProcessOutputVariableAndWriteToDB.
		/// </summary>
		private Dictionary<string, DateTime> DicCBIOutputVarStartTime = new Dictionary<string, DateTime>();
		private Dictionary<string, Boolean> DicCBIOutputVarValue = new Dictionary<string, Boolean>();
		/// <summary>
		/// Filled from the IOClassify section of the config; the key is the second-to-last
		/// underscore segment of a variable id, and the value is a class resource key.
		/// </summary>
		private Dictionary<string, string> DicIOBitClassify = new Dictionary<string, string>();
		private List<RealtimeCbiVar> CbiVarList = new List<RealtimeCbiVar>();
		/// <summary>
		/// Changed variables collected since the last end-flagged frame. On the end flag the values
		/// are handed to ICbiManager.RealtimeCbiVar and the dictionary is cleared.
		/// </summary>
		private Dictionary<ICbiVar, RealtimeCbiVar> DicRealtimeCbiVar = new Dictionary<ICbiVar, RealtimeCbiVar>();
		/// <summary>
		/// Time each variable last changed, as seen by ProcessCbiVariable; the first sighting of a
		/// variable only records a time here.
		/// </summary>
		private Dictionary<ICbiVar, DateTime> DicRealtimeCbiVarStartTime = new Dictionary<ICbiVar, System.DateTime>();
		/// <summary>
		/// Replay change text gathered across frames until a frame with End_Flag 0x55 sends it to
		/// TransDataToLogDownload and empties it.
		/// </summary>
		private string LogDownloadCbiVarStr = "";
		private int changedVarCount = 0;
		/// <summary>
		/// Time AGREE_UB was first seen true in full data; MinValue while it is false or not yet
		/// seen.
		/// </summary>
		private DateTime lastrevActiveUB = DateTime.MinValue;
		/// <summary>
		/// Value passed to CbiAlarm_VIO at the end of each frame set; cleared by AGREE_UB staying
		/// true (full data) or being true (change data), and set again when it reads false.
		/// </summary>
		private bool isSyncFlag = true;

		/// <summary>
		/// Last known value of HMIA and HMIB, taken only while the main flag variable is true.
		/// </summary>
		private Dictionary<string, bool> DicHmiStatus = new Dictionary<string, bool>();
		/// <summary>
		/// Resource key for each HMI role: true is host, false is backup.
		/// </summary>
		private Dictionary<bool, string> DicHmiStatusParas = new Dictionary<bool, string>();
		private IAlarmPlatform alarmPlatform = IoC.Get<IAlarmPlatform>();
		/// <summary>
		/// Filled by the decoding thread and drained by ProcessAlarm; every access is under a lock
		/// on the queue itself, except ProcessAlarm's Count check.
		/// </summary>
		private Queue<Model.Alarm> hmiMainAlarmQueue = new Queue<Model.Alarm>();

		/// <summary>
		/// Copies of changed variables waiting for the ProcessCbiVar writer thread. Producers clear
		/// the whole backlog once it passes 100000 entries.
		/// </summary>
		private Queue<ICbiVar> cbiVarQueue = new Queue<ICbiVar>();

		/// <summary>
		/// Receives the live loop-code alarm dictionary itself, not a copy, and is called after the
		/// monitor on that dictionary has been released.
		/// </summary>
		public Action<Dictionary<LoopCodeAlarmInfo, Boolean>> OnLoopCodeAlarmHandle_CSM { get; set; }

		/// <summary>
		/// Loop-code alarms seen so far; the value is true while the alarm is active. Both the
		/// decoding path and the constructor use it, and realtime code holds Monitor on the
		/// dictionary. Lookups compare loopCodeAlarmStruct with a linear search, not by key
		/// hashing.
		/// </summary>
		private Dictionary<LoopCodeAlarmInfo, Boolean> DicLoopCodeAlarmInfos = new Dictionary<LoopCodeAlarmInfo, Boolean>();

		/// <summary>
		/// The constructor subscribes ICbiManager.TransferDataToLogDownload here; it receives the
		/// source id and the collected replay text.
		/// </summary>
		public Action<string, string> TransDataToLogDownload { get; set; }
		private readonly ILog log = LogManager.GetLogger("Cbi");


		/// <summary>
		/// 所有的同步检测量字典
		/// </summary>
		public Dictionary<string, Boolean> DicCurrentSyncDetectVars { get; set; }

		/// <summary>
		/// 上次的所有的同步检测量字典
		/// </summary>
		public Dictionary<string, Boolean> DicLastSyncDetectVars { get; set; }

		/// <summary>
		/// 所有的VI点字典
		/// </summary>
		public Dictionary<string, Boolean> DicCurrentVIVars { get; set; }

		/// <summary>
		/// Bit index N in a frame means position N of _allCbiVarArray, which follows the
		/// enumeration order of allCbiVarDictionary.Values, so that order must match the sender's
		/// bit layout.
		/// </summary>
		public Cbi(string id, string dataSource, IDictionary<string, ICbiVar> allCbiVarDictionary, ICollection<CageError> cageErrorCollection,
				IDictionary<string, ILogicExpression> allLogicExpressionDictionary, IList<string> syncDetectVars)
		{

			this.Id = id;
			// DataSource can hold several comma-separated names.
			this.DataSource = dataSource.Split(',');

			this._allCbiVarDictionary = allCbiVarDictionary;
			this._cageErrorCollection = cageErrorCollection;

			// The array and the list hold the same order, so GetVar(int) and GetVarIndex agree.
			this._allCbiVarArray = this._allCbiVarDictionary.Values.ToArray();
			this._allCbiVarList = this._allCbiVarArray.ToList();

			this._allLogicExpressionDictionary = allLogicExpressionDictionary;
			this._allLogicExpressionArray = allLogicExpressionDictionary.Values.ToArray();
			this._allLogicExpressionList = this._allLogicExpressionArray.ToList();

			this._allSyncVarsList = syncDetectVars.ToList();


			DicCurrentSyncDetectVars = new Dictionary<string, bool>();
			DicLastSyncDetectVars = new Dictionary<string, bool>();
			DicCurrentVIVars = new Dictionary<string, bool>();


			// Every sync-detect name starts as false in both the current and last dictionaries; a
			// repeated name is logged and kept once.
			foreach (var item in _allSyncVarsList)
			{
				if (DicCurrentSyncDetectVars.ContainsKey(item))
				{
					log.ErrorFormat("Duplicate CurrentSyncDetectVar: {0}", item);
				}
				else
				{
					DicCurrentSyncDetectVars.Add(item, false);
				}
				if (DicLastSyncDetectVars.ContainsKey(item))
				{
					log.ErrorFormat("Duplicate LastSyncDetectVar: {0}", item);
				}
				else
				{
					DicLastSyncDetectVars.Add(item, false);
				}
			}
			try
			{
				// Any variable whose id contains "_VI" anywhere is tracked, not just ids ending
				// with it.
				foreach (var cbiVarVI in _allCbiVarList)
				{
					if (cbiVarVI.Id.Contains("_VI"))
					{
						if (DicCurrentVIVars.ContainsKey(cbiVarVI.Id))
						{
							log.ErrorFormat("dumplite cbiVarVI.Id {0}", cbiVarVI.Id);
						}
						else
						{
							DicCurrentVIVars.Add(cbiVarVI.Id, false);
						}
					}
				}
			}
			catch (Exception ex)
			{
				log.ErrorFormat("cbiVarVI dictionary find error ex message {0} ex strace {1}", ex.Message, ex.StackTrace);
			}

            try
            {
                // Loop-code alarms still active in the database are restored, so the realtime
                // timeout can later clear them if the source stops reporting them.
                var Alarmlist = sdmDataAccess.ReadRecordsFromDatabase(sdmDataAccess.GetFixedSchameName(), TableName.ALARM_ONACTIVE,
                        null,
                        OperationType.Primary);
                if (Alarmlist != null)
                {
                    foreach (var v in Alarmlist)
                    {
                        var alarm = v as AlarmOnActiveRecord;
                        var alarmId = alarm.AlarmId;

                        // The test passes when every bit of the 0x42 tag is set in the top byte;
                        // other bits in that byte are not checked.
                        if (alarmId_LoopCodeError == (alarmId & alarmId_LoopCodeError))
                        {
                            // Removing the tag leaves the fault type and loop id; only a non-zero
                            // remainder that fits in 56 bits is restored.
                            var OrialarmId = alarmId - alarmId_LoopCodeError;
                            if (OrialarmId > 0 && OrialarmId <= ((ulong)0xFFFFFFFFFFFFFF))
                            {
                                LoopCodeAlarmInfo loopAlarm = new LoopCodeAlarmInfo();
                                // The loop id is rebuilt from the low 16 bits and the fault type
                                // from bits 32..39, where GetLoopCodeAlarmId writes them.
                                loopAlarm.loopCodeAlarmStruct.FaultLoopID = (UInt16)(alarmId & 0xFFFF);
                                loopAlarm.loopCodeAlarmStruct.FaultType = (byte)((alarmId >> 32) & 0xFF);
                                // The restore time starts the 5-second timeout, so a restored
                                // alarm is cleared if no report arrives within about 5 seconds
                                // after realtime full frames begin.
                                loopAlarm.LastReceiveTime = DateTime.Now;
                                DicLoopCodeAlarmInfos.Add(loopAlarm, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Get Active Loop Code Alarm got an exception:{0}\n{1}", ex.Message,
                                ex.StackTrace);
            }
            DicBitValue.Add(false, "0");
            DicBitValue.Add(true, "1");

            this.TransDataToLogDownload += IoC.Get<ICbiManager>().TransferDataToLogDownload;
			DicHmiStatusParas.Add(false, "CBIRK_HMIBackup");
			DicHmiStatusParas.Add(true, "CBIRK_HMIHost");
			// The config is read from Config/CBIVariable.xml beside the assembly; if the file is
			// missing or malformed, XElement.Load throws out of the constructor.
			var xml = XElement.Load(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Config/CBIVariable.xml"));
			SystemVariableList = xml.Elements("System").Elements("SystemVariable").Attributes("VariableName").Select(u => u.Value).ToList();
			// Names and class keys come from two separate attribute queries and are paired by
			// position.
			var variableNames = xml.Elements("IOClassify").Elements("IOVariable").Attributes("VariableName").Select(u => u.Value).ToArray();
			var classResourceKeys = xml.Elements("IOClassify").Elements("IOVariable").Attributes("ClassResourceKey").Select(u => u.Value).ToArray();
			try
			{
				// A repeated name or a shorter key array throws; the catch logs it, and pairs
				// added before the failure stay.
				for (int i = 0; i < variableNames.Length; i++)
				{
					DicIOBitClassify.Add(variableNames[i], classResourceKeys[i]);
				}
			}
			catch (Exception ey)
			{
				log.ErrorFormat("Read CBIVariable.xml Happen Error: {0}\r\n{1}", ey.Message, ey.StackTrace);
			}

			// Both threads loop forever. They are background threads, so they do not keep the
			// process alive, and they start only after every dictionary above is ready.
			new Thread(ProcessAlarm)
			{
				Name = "processAlarmThread",
				IsBackground = true
			}.Start();

			new Thread(ProcessCbiVar)
			{
				Name = "processcbiVarThread",
				IsBackground = true
			}.Start();

		}

		public string Id
		{
			get;
			private set;
		}

		public string[] DataSource
		{
			get;
			private set;
		}

		public int CurrentCycle
		{
			get
			{
				return this._currentCycle;
			}
			set
			{
				// The setter acts only when the cycle number differs, so flags set by earlier
				// frames of the same cycle survive.
				if (value != this._currentCycle)
				{
					_currentCycle = value;
					this.NotifyOfPropertyChange(() => this.CurrentCycle);
					// Starting a new cycle clears IsChanged on every variable before the frame's
					// values are written, which makes IsChanged mean "changed in this cycle".
					ResetVarChanged();
				}
			}
		}

		//  Fields
		private IDictionary<string, ICbiVar> _allCbiVarDictionary;
		private ICollection<CageError> _cageErrorCollection;
		private ICbiVar[] _allCbiVarArray;
		private List<ICbiVar> _allCbiVarList;
		private IDictionary<string, ILogicExpression> _allLogicExpressionDictionary;
		private ILogicExpression[] _allLogicExpressionArray;
		private List<ILogicExpression> _allLogicExpressionList;
		private List<string> _allSyncVarsList;
		private List<string> SystemVariableList;
		private int _currentCycle = 0;

		#region ICbi members

		public int VarCount
		{
			get
			{
				return this._allCbiVarDictionary.Count;
			}
		}

		/// <summary>
		/// A negative index throws IndexOutOfRangeException, as only the upper bound is checked.
		/// </summary>
		public ILogicExpression GetLogicExpression(int index)
		{
			if (index < this._allLogicExpressionArray.Length)
			{
				return this._allLogicExpressionArray[index];
			}
			else
			{
				return null;
			}
		}

		public ILogicExpression GetLogicExpression(string id)
		{
			if (this._allLogicExpressionDictionary.ContainsKey(id))
			{
				return this._allLogicExpressionDictionary[id];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// As with expressions, only the upper bound is checked, so a negative index throws.
		/// </summary>
		public ICbiVar GetVar(int index)
		{
			if (index < this._allCbiVarArray.Length)
			{
				return this._allCbiVarArray[index];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the internal array itself; changing it changes what GetVar(int) returns.
		/// </summary>
		public ICbiVar[] GetAllVarArray()
		{
			return this._allCbiVarArray;
		}

		public ICbiVar GetVar(string id)
		{
			if (_allCbiVarDictionary.ContainsKey(id))
			{
				return _allCbiVarDictionary[id];
			}
			else
			{
				return null;
			}
		}

		public IList<ILogicExpression> GetAllLogicExpression()
		{
			return this._allLogicExpressionList;
		}

		public IList<ICbiVar> GetAllVar()
		{
			return this._allCbiVarList;
		}

		/// <summary>
		/// IndexOf scans the list, so the lookup is linear in the number of variables.
		/// </summary>
		public int GetVarIndex(string id)
		{
			if (this._allCbiVarDictionary.ContainsKey(id))
			{
				return this._allCbiVarList.IndexOf(this._allCbiVarDictionary[id]);
			}
			else
			{
				return -1;
			}
		}

		public void ResetVarChanged()
		{
			this._allCbiVarList.Apply(v => v.IsChanged = false);
		}

		/// <summary>
		/// Builds a tree for one variable from the expression whose key is the variable's id. The
		/// "Pre" branch holds the inputs of that expression, and the "After" branch holds later
		/// expressions that read its result. A variable with no expression gives a bare named node,
		/// and an unknown id gives null.
		/// </summary>
		public ILogicTreeNode GetLogicTree(string id)
		{
			var var = this.GetVar(id);
			if (var != null)
			{
				var result = new LogicTreeNode();

				var logicExpression = this.GetLogicExpression(id);
				if (logicExpression == null)
				{
					result.Name = id;
				}
				else
				{
					// The expression's position in the list orders the evaluation. Pre expands
					// only earlier expressions and After only later ones, so each recursion moves
					// strictly one way and must end.
					var expressionIndex = this._allLogicExpressionList.IndexOf(logicExpression);

					result.Init(logicExpression, logicExpression.ResultVar);

					var preNode = new LogicTreeNode() { Name = "Pre" };
					_nodeTemps.Clear();
					foreach (var preVar in logicExpression.ParamVars)
					{
						preNode.Children.Add(this.GetPreTreeNode(preVar, expressionIndex));
					}
					result.Children.Add(preNode);

					var afterNode = new LogicTreeNode() { Name = "After" };
					_nodeTemps.Clear();
					foreach (var afterExpression in logicExpression.ResultVar.Expressions)
					{
						// Expressions at or before this one also read the result var, but they are
						// left out of After.
						if (expressionIndex < this._allLogicExpressionList.IndexOf(afterExpression))
						{
							afterNode.Children.Add(this.GetAfterTreeNode(afterExpression));
						}
					}
					result.Children.Add(afterNode);
				}

				return result;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Expands a variable only if its defining expression comes before parentIndex. With the
		/// parent at 10, an input defined at 4 is expanded, but one defined at 12 stays a leaf. The
		/// node is cached only after its children are built, so termination rests on the strictly
		/// falling index, not on the cache.
		/// </summary>
		private ILogicTreeNode GetPreTreeNode(ICbiVar var, int parentIndex)
		{
			if (_nodeTemps.ContainsKey(var))
			{
				return _nodeTemps[var];
			}

			var result = new LogicTreeNode();

			var logicExpression = this.GetLogicExpression(var.Id);
			result.Init(logicExpression, var);

			if (logicExpression != null)
			{
				var expressionIndex = _allLogicExpressionList.IndexOf(logicExpression);
				// Equal or later definitions are values carried from the previous evaluation, so
				// they are shown as leaves.
				if (parentIndex > expressionIndex)
				{
					foreach (var preVar in logicExpression.ParamVars)
					{
						result.Children.Add(this.GetPreTreeNode(preVar, expressionIndex));
					}
				}
			}

			_nodeTemps[var] = result;
			return result;
		}

		/// <summary>
		/// Mirror of GetPreTreeNode. It follows readers of this expression's result that sit later
		/// in the list, with the index strictly rising, and memoises by result variable.
		/// </summary>
		private ILogicTreeNode GetAfterTreeNode(ILogicExpression expression)
		{
			if (_nodeTemps.ContainsKey(expression.ResultVar))
			{
				return _nodeTemps[expression.ResultVar];
			}

			var result = new LogicTreeNode();
			result.Init(expression, expression.ResultVar);

			var expressionIndex = this._allLogicExpressionList.IndexOf(expression);
			foreach (var afterExpression in expression.ResultVar.Expressions)
			{
				if (expressionIndex < this._allLogicExpressionList.IndexOf(afterExpression))
				{
					result.Children.Add(this.GetAfterTreeNode(afterExpression));
				}
			}

			_nodeTemps[expression.ResultVar] = result;
			return result;
		}

		/// <summary>
		/// The header layout depends on swVersion. Below 0x23020603 it uses MsgHeader, above
		/// 0x23020604 it uses MsgHeaderV2, and at exactly those two versions it uses MsgHeader with
		/// the full-data length taken from the bit range. Any exception from a short or malformed
		/// frame is logged and the frame is dropped.
		/// </summary>
		public void Update(byte[] data, bool isRealtime, bool isReplayEnabled, uint swVersion)
		{
			if (swVersion < 0x23020603)
			{
				var startIndex = 0;
				try
				{
                    MsgHeader msgHeader;
                    // The returned count moves startIndex past the header, so the body is copied
                    // from just after it.
                    startIndex += RawSerializer.RawDeserialize(data, startIndex, out msgHeader, SerializerEndian.Big);
                    // The body is Size minus 4 bytes long; a Size below 4 or beyond the data makes
                    // the allocation or copy throw, which the catch only logs.
                    var variableData = new byte[msgHeader.Size - 4];
					Array.Copy(data, startIndex, variableData, 0, msgHeader.Size - 4);

					if (msgHeader.MsgType == 0x51)
					{
						HandleReceiveAllDataMessage(variableData, isRealtime, isReplayEnabled);
					}
					else if (msgHeader.MsgType == 0x52)
					{
						HandleReceiveVarDataMessage(variableData, isRealtime, isReplayEnabled);
					}
					else if (msgHeader.MsgType == 0x81)
					{
						this.HandleReceiveErrorDataMessage(variableData);
					}
					else if (msgHeader.MsgType == 0x53 && isRealtime == true
								&& (this.Id.Equals("CBIA") || this.Id.Equals("CBIB")))
					{
						this.HandleReceiveLoopCodeAlarmMessage(variableData);
					}
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Update Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				}
			}
			else if (swVersion > 0x23020604)
			{
				var startIndex = 0;
				try
				{
                    MsgHeaderV2 msgHeader;
                    startIndex += RawSerializer.RawDeserialize(data, startIndex, out msgHeader, SerializerEndian.Big);
                    var variableData = new byte[msgHeader.Size - 4];
                    Array.Copy(data, startIndex, variableData, 0, msgHeader.Size - 4);

                    if (msgHeader.MsgType == 0x51)
                    {
                        HandleReceiveAllDataMessage(variableData, isRealtime, isReplayEnabled);
                    }
                    else if (msgHeader.MsgType == 0x52)
                    {
                        HandleReceiveVarDataMessage(variableData, isRealtime, isReplayEnabled);
                    }
                    else if (msgHeader.MsgType == 0x81)
                    {
                        this.HandleReceiveErrorDataMessage(variableData);
                    }
                    else if (msgHeader.MsgType == 0x53 && isRealtime == true
                                && (this.Id.Equals("CBIA") || this.Id.Equals("CBIB")))
                    {
                        this.HandleReceiveLoopCodeAlarmMessage(variableData);
                    }
                }
                catch (Exception ex)
				{
					log.ErrorFormat("Update Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				}
			}
			else
			{
				var startIndex = 0;
				try
				{
                    MsgHeader msgHeader;
                    startIndex += RawSerializer.RawDeserialize(data, startIndex, out msgHeader, SerializerEndian.Big);

					if (msgHeader.MsgType == 0x51)
					{
                        MsgCbiAllDataHeader allDataHeader;
                        RawSerializer.RawDeserialize(data, startIndex, out allDataHeader, SerializerEndian.Big);

						// At these two versions the full-data length is rebuilt from the bit range
						// plus the marshalled header size; msgHeader.Size is ignored. For
						// StartBitIndex 0 and EndBitIndex 99, the 100 bits take (100 + 7) / 8 = 13
						// bytes plus the header.
						var len = (allDataHeader.EndBitIndex - allDataHeader.StartBitIndex + 1 + 7) / 8 + Marshal.SizeOf(allDataHeader);
						var variableData = new byte[len];
						Array.Copy(data, startIndex, variableData, 0, len);
						HandleReceiveAllDataMessage(variableData, isRealtime, isReplayEnabled);
					}
					else
					{
						var variableData = new byte[msgHeader.Size - 4];
						Array.Copy(data, startIndex, variableData, 0, msgHeader.Size - 4);

						if (msgHeader.MsgType == 0x52)
						{
							HandleReceiveVarDataMessage(variableData, isRealtime, isReplayEnabled);
						}
						else if (msgHeader.MsgType == 0x81)
						{
							this.HandleReceiveErrorDataMessage(variableData);
						}
						else if (msgHeader.MsgType == 0x53 && isRealtime == true
							&& (this.Id.Equals("CBIA") || this.Id.Equals("CBIB")))
						{
							this.HandleReceiveLoopCodeAlarmMessage(variableData);
						}
					}
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Update Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				}
			}
		}

        /// <summary>
        /// The body is a MsgCbiAllDataHeader followed by one bit per variable from StartBitIndex to
        /// EndBitIndex. Extra work runs only for CBIA and CBIB, and only realtime frames feed the
        /// queues.
        /// </summary>
        private void HandleReceiveAllDataMessage(byte[] data, bool isRealtime, bool isReplayEnabled)
		{ 
			var startIndex = 0;
            MsgCbiAllDataHeader allDataHeader;
            startIndex += RawSerializer.RawDeserialize(data, startIndex, out allDataHeader, SerializerEndian.Big);
			// This must run before CurrentCycle changes, because it compares the incoming cycle
			// with the previous one to decide whether to roll values into the last dictionary.
			KeepLastSyncDetectVars((int)allDataHeader.CycleNumber);
			CurrentCycle = (int)allDataHeader.CycleNumber;
			// Every full frame is dumped in hex at debug level.
			log.DebugFormat("Receive {0} all data, cycle {1} data {2}", Id, CurrentCycle, string.Join(" ", data.Select(v=> v.ToString("X2"))));

			changedVarCount = 0;
			for (var index = allDataHeader.StartBitIndex; index <= allDataHeader.EndBitIndex; index++)
			{
				var var = this.GetVar(index);

				if (var != null)
				{
					// The bit offset skips the header bytes. With an 8-byte header and
					// StartBitIndex 100, variable 103 is read at bit 3 + 64 = 67 of the body.
					var.Value = data.IsSet(index - allDataHeader.StartBitIndex + startIndex * 8);
					// AGREE_UB true is timed from its first true frame. If it still reads true
					// more than 6 seconds later, isSyncFlag goes false. Its time is not refreshed
					// while it stays true.
					if (var.Id == "AGREE_UB" && var.Value)
					{
						if (lastrevActiveUB != DateTime.MinValue)
						{
							if ((DateTime.Now - lastrevActiveUB).TotalSeconds > 6)
							{
								isSyncFlag = false;
							}
						}
						else
						{
							lastrevActiveUB = DateTime.Now;
						}
					}
					else if (var.Id == "AGREE_UB" && var.Value == false)
					{
						isSyncFlag = true;
						lastrevActiveUB = DateTime.MinValue;
					}

					if (Id.Equals("CBIA") || Id.Equals("CBIB"))
					{
						if (DicCurrentSyncDetectVars.ContainsKey(var.Id))
						{
							DicCurrentSyncDetectVars[var.Id] = var.Value;
						}
						if (DicCurrentVIVars.ContainsKey(var.Id))
						{
							DicCurrentVIVars[var.Id] = var.Value;
						}
						if (isRealtime)
						{
							// ProcessCbiVariable runs on this thread for every decoded variable;
							// the database work happens later, on the writer thread.
							ProcessCbiVariable(var);
							bool lockTaken = false;
							try
							{
								System.Threading.Monitor.Enter(cbiVarQueue, ref lockTaken);
								{
									// Past 100000 waiting entries, the whole backlog is dropped,
									// not just the oldest, so the writer misses those changes.
									if (cbiVarQueue.Count > 100000)
									{
										cbiVarQueue.Clear();
										log.Error("Too Many var in cbiVarQueue");
									}

									if (var.IsChanged)
									{
										// A fresh CbiVar copy keeps this frame's value, even if
										// the live variable changes before the writer thread takes
										// it.
										cbiVarQueue.Enqueue(new CbiVar(var.Id, var.CbiId, var.Type) { Value = var.Value });
									}
								}
							}
							catch (Exception ex)
							{
								log.ErrorFormat("{0}, \r\n{1}", ex.Message, ex.StackTrace);
							}
							finally
							{
								if (lockTaken)
									System.Threading.Monitor.Exit(cbiVarQueue);
							}
						}
					}
				}
			}

			// Only the frame with End_Flag 0x55 closes a set; events and hand-offs wait for it.
			if (allDataHeader.End_Flag == 0x55)
			{
				if (CbiUpdateCompleted != null)
				{
					// The completion event fires when exactly one of isRealtime and
					// isReplayEnabled is true: live frames while replay is off, or replay frames
					// while replay is on.
					if ((isRealtime == true && isReplayEnabled == false)
						|| (isRealtime == false && isReplayEnabled == true))
					{
						CbiUpdateCompleted();
					}

				}
				if ((Id.Equals("CBIA") || Id.Equals("CBIB")) && CbiAlarm_VIO != null)
				{
					CbiAlarm_VIO(isSyncFlag);
				}
				if (this.Id.Equals("CBIA") || this.Id.Equals("CBIB"))
				{
					if (DicRealtimeCbiVar.Count > 0)
					{
						// The changes of the whole frame set go to ICbiManager as a list, and the
						// dictionary is cleared for the next set.
						IoC.Get<ICbiManager>().RealtimeCbiVar = DicRealtimeCbiVar.Values.ToList<RealtimeCbiVar>();
						DicRealtimeCbiVar.Clear();
					}
					if (isRealtime)
					{
                        bool HaveTimeOutAlarm = false;
                        bool lockTaken = false;
                        try
                        {
                            System.Threading.Monitor.Enter(DicLoopCodeAlarmInfos, ref lockTaken);
                            // Under the monitor, each active alarm not reported for more than 5
                            // seconds is set inactive and published as LostActive. Only full
                            // frames run this scan. ElementAt restarts enumeration on every step,
                            // so the scan is quadratic, but writing values through the indexer
                            // never breaks it.
                            for (int i = 0; i < DicLoopCodeAlarmInfos.Count(); ++i)
                            {
                                // 如果在规定时间没有收到故障环路，则判断当前故障已经解决
                                var Currentkey = DicLoopCodeAlarmInfos.ElementAt(i).Key;
                                if (DateTime.Now - Currentkey.LastReceiveTime > new TimeSpan(0, 0, 5) && DicLoopCodeAlarmInfos[Currentkey])
                                {
                                    DicLoopCodeAlarmInfos[Currentkey] = false;
                                    HaveTimeOutAlarm = true;
                                    Model.Alarm alarm = new Model.Alarm
                                    {
                                        AlarmId = this.GetLoopCodeAlarmId(Currentkey),
                                        AlarmStatus = AlarmStatus.LostActive,
                                        AlarmLevel = AlarmLevel.Alarm,
                                        AlarmType = AlarmType.Equipment,
                                        ActiveTime = DateTime.Now,
                                        Description = ""
                                    };
                                    alarmPlatform.OnPublishAlarm(alarm);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            log.ErrorFormat("{0}\r\n{1}", ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            if (lockTaken)
                                System.Threading.Monitor.Exit(DicLoopCodeAlarmInfos);
                        }
						// The callback runs after the monitor is released, and only when at least
						// one alarm timed out.
						if (HaveTimeOutAlarm)
						{
							PublishLoopCodeAlarmInfo();
						}
					}
					// CbiStartDetectSync fires at the end of every frame set in which DISAGREE
					// reads false. A list without DISAGREE throws here, after the earlier events,
					// and Update logs it.
					if (_allCbiVarDictionary[DisAgree].Value == false && CbiStartDetectSync != null)
					{
						CbiStartDetectSync();
					}
				}
			}
		}
        
        /// <summary>
        /// The body is a MsgCbiVarDataHeader followed by VarNum big-endian 16-bit entries, each
        /// holding a variable index and its new value.
        /// </summary>
        private void HandleReceiveVarDataMessage(byte[] data, bool isRealtime, bool isReplayEnabled)
		{
			var startIndex = 0;
            MsgCbiVarDataHeader varDataHeader;
            startIndex += RawSerializer.RawDeserialize(data, startIndex, out varDataHeader, SerializerEndian.Big);
			KeepLastSyncDetectVars((int)varDataHeader.CycleNumber);
			CurrentCycle = (int)varDataHeader.CycleNumber;
			log.DebugFormat("Receive {0} var data, cycle {1}", Id, CurrentCycle);
			changedVarCount = 0;
			for (int index = 0; index < varDataHeader.VarNum; ++index)
			{
				// The upper 15 bits are the variable index and the low bit is its value; 0x00C9
				// gives index 100 with value true.
				int v = ReadUint16(data, startIndex + index * 2);
				var varIndex = v >> 1;
                bool value = ((v & 0x01) == 0 ? false : true);

				var var = this.GetVar(varIndex);
				if (var != null)
				{
					var.Value = value;
					// Unlike full data, a true AGREE_UB clears isSyncFlag at once, with no
					// 6-second wait, and lastrevActiveUB is not touched.
					if (var.Id.Equals("AGREE_UB") && var.Value)
					{
						isSyncFlag = false;

						log.DebugFormat("变包黄表 值{0}", var.Value);
					}
					else if (var.Id.Equals("AGREE_UB") && var.Value == false)
					{
						log.DebugFormat("变包黄表222 值{0}", var.Value);

						isSyncFlag = true;
					}

					if (Id.Equals("CBIA") || Id.Equals("CBIB"))
					{
						if (DicCurrentSyncDetectVars.ContainsKey(var.Id))
						{
							DicCurrentSyncDetectVars[var.Id] = var.Value;
						}
						if (DicCurrentVIVars.ContainsKey(var.Id))
						{
							DicCurrentVIVars[var.Id] = var.Value;
						}
						if (isRealtime)
						{
							ProcessCbiVariable(var);
							bool lockTaken = false;
							try
							{
								System.Threading.Monitor.Enter(cbiVarQueue, ref lockTaken);
								{
									if (cbiVarQueue.Count > 100000)
									{
										cbiVarQueue.Clear();
										log.Error("Too Many var in cbiVarQueue");
									}

									// Change messages queue every decoded variable, while full
									// data queues only changed ones. Each entry is a copy that
									// keeps the value of its frame for the writer thread.
									cbiVarQueue.Enqueue(new CbiVar(var.Id, var.CbiId, var.Type) { Value = var.Value });
								}
							}
							catch (Exception ex)
							{
								log.ErrorFormat("{0}, \r\n{1}", ex.Message, ex.StackTrace);
							}
							finally
							{
								if (lockTaken)
									System.Threading.Monitor.Exit(cbiVarQueue);
							}
						}
					}
				}
			}

			// Same end-of-set handling as full data, except that change frames never run the
			// loop-code timeout scan.
			if (varDataHeader.End_Flag == 0x55)
			{
				if (CbiUpdateCompleted != null)
				{
					if ((isRealtime == true && isReplayEnabled == false)
						|| (isRealtime == false && isReplayEnabled == true))
					{
						CbiUpdateCompleted();
					}
				}
				if ((Id.Equals("CBIA") || Id.Equals("CBIB")) && CbiAlarm_VIO != null)
				{
					CbiAlarm_VIO(isSyncFlag);
				}
				if (this.Id.Equals("CBIA") || this.Id.Equals("CBIB"))
				{
					if (DicRealtimeCbiVar.Count > 0)
					{
						IoC.Get<ICbiManager>().RealtimeCbiVar = DicRealtimeCbiVar.Values.ToList<RealtimeCbiVar>();
						DicRealtimeCbiVar.Clear();
					}
					if (_allCbiVarDictionary[DisAgree].Value == false && CbiStartDetectSync != null)
					{
						CbiStartDetectSync();
					}
				}
			}
		}
        /// <summary>
        /// On a new cycle the sync-detect values of the cycle before become the last ones, also
        /// for the variables that this cycle does not change.
        /// </summary>
        private void KeepLastSyncDetectVars(int cycle)
        {
            // A second frame with the same cycle number leaves the last values alone, so they keep
            // the previous cycle's final state. Before any frame, CurrentCycle is 0, so a first
            // frame with cycle 0 copies nothing.
            if (cycle != CurrentCycle)
            {
                foreach (var key in DicCurrentSyncDetectVars.Keys.ToList())
                {
                    DicLastSyncDetectVars[key] = DicCurrentSyncDetectVars[key];
                }
            }
        }

        /// <summary>
        /// After the header come Length entries of three bytes each: a 16-bit loop id and a
        /// one-byte fault type. A report activates a new or cleared alarm and refreshes the time of
        /// an active one.
        /// </summary>
        private void HandleReceiveLoopCodeAlarmMessage(byte[] data)
        {
            int nIndex = 0;
            MsgLoopCodeAlarmHeader loopCodeAlarmMsgHeader;
            nIndex += RawSerializer.RawDeserialize(data, nIndex, out loopCodeAlarmMsgHeader, SerializerEndian.Big);
            bool IsUpdate = false;
            if (loopCodeAlarmMsgHeader != null)
            {
                for (int i = 0; i < loopCodeAlarmMsgHeader.Length; ++i)
                {
                    try
                    {
                        LoopCodeAlarm loopCodeAlarm = new LoopCodeAlarm();
                        // The loop id is read through Marshal, so it uses the machine's native
                        // byte order, unlike the big-endian header before it.
                        var faultLoopIDReadLen = Marshal.SizeOf(typeof(ushort));
                        var faultLoopIDDataPointer = Marshal.AllocHGlobal(faultLoopIDReadLen);
                        Marshal.Copy(data, nIndex, faultLoopIDDataPointer, faultLoopIDReadLen);
                        loopCodeAlarm.FaultLoopID = (ushort)Marshal.PtrToStructure(faultLoopIDDataPointer, typeof(ushort));
                        Marshal.FreeHGlobal(faultLoopIDDataPointer);
                        nIndex += faultLoopIDReadLen;
                        loopCodeAlarm.FaultType = data[nIndex];
                        nIndex += 1;
                        // Exceptions inside one entry are caught per entry, so later entries are
                        // still tried; the monitor is always released in finally.
                        bool lockTaken = false;
                        try
                        {
                            System.Threading.Monitor.Enter(DicLoopCodeAlarmInfos, ref lockTaken);
                            // Matching compares the parsed struct by Equals with each stored key's
                            // struct, not by dictionary key lookup.
                            var CurrentKey = DicLoopCodeAlarmInfos.Keys.FirstOrDefault(v => v.loopCodeAlarmStruct.Equals(loopCodeAlarm));
                            if (CurrentKey != null)
                            {
                                CurrentKey.LastReceiveTime = DateTime.Now;
                                // An alarm that had timed out is set active again and republished
                                // as Active; an already active one only gets its time refreshed.
                                if (DicLoopCodeAlarmInfos[CurrentKey] == false)
                                {
                                    DicLoopCodeAlarmInfos[CurrentKey] = true;
                                    IsUpdate = true;
                                    // For loop 5 and fault type 2 the text is
                                    // "(CBIRK_LoopCodeAlarmFormat|(CBIRK_LoopCodeId)|5", a line
                                    // break, then "|(CBIRK_FaultType)|(CBIRK_FaultType_2))".
                                    var FormatString = string.Format("({0}|({1})|{2}\n|({3})|(CBIRK_FaultType_{4}))", "CBIRK_LoopCodeAlarmFormat", "CBIRK_LoopCodeId", CurrentKey.loopCodeAlarmStruct.FaultLoopID, "CBIRK_FaultType", CurrentKey.loopCodeAlarmStruct.FaultType);

                                    Model.Alarm alarm = new Model.Alarm
                                    {
                                        AlarmId = this.GetLoopCodeAlarmId(CurrentKey),
                                        AlarmStatus = AlarmStatus.Active,
                                        AlarmLevel = AlarmLevel.Alarm,
                                        AlarmType = AlarmType.Equipment,
                                        ActiveTime = DateTime.Now,
                                        Description = FormatString
                                    };
                                    alarmPlatform.OnPublishAlarm(alarm);
                                }
                                else
                                {
                                    IsUpdate = true;
                                }
                            }
                            else
                            {
                                // A pair never seen before is stored as active and published right
                                // away.
                                var new_key = new LoopCodeAlarmInfo();
                                new_key.loopCodeAlarmStruct = loopCodeAlarm;
                                new_key.LastReceiveTime = DateTime.Now;
                                DicLoopCodeAlarmInfos.Add(new_key, true);
                                IsUpdate = true;
                                var FormatString = string.Format("({0}|({1})|{2}\n|({3})|(CBIRK_FaultType_{4}))", "CBIRK_LoopCodeAlarmFormat", "CBIRK_LoopCodeId", new_key.loopCodeAlarmStruct.FaultLoopID, "CBIRK_FaultType", new_key.loopCodeAlarmStruct.FaultType);

                                Model.Alarm alarm = new Model.Alarm
                                {
                                    AlarmId = this.GetLoopCodeAlarmId(new_key),
                                    AlarmStatus = AlarmStatus.Active,
                                    AlarmLevel = AlarmLevel.Alarm,
                                    AlarmType = AlarmType.Equipment,
                                    ActiveTime = DateTime.Now,
                                    Description = FormatString
                                };
                                alarmPlatform.OnPublishAlarm(alarm);
                            }
                        }
                        finally
                        {
                            if (lockTaken)
                                System.Threading.Monitor.Exit(DicLoopCodeAlarmInfos);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("{0}\r\n{1}", ex.Message, ex.StackTrace);
                    }
                }
            }
            // The callback runs once per message, after every entry, and outside the monitor.
            if (IsUpdate)
            {
                PublishLoopCodeAlarmInfo();
            }
        }

        /// <summary>
        /// Packs the tag, the fault type and the loop id into one id. Fault type 3 on loop 0x0105
        /// gives 0x4200000000000000 + 0x0000000300000000 + 0x0105 = 0x4200000300000105, which the
        /// constructor can split back apart.
        /// </summary>
        private ulong GetLoopCodeAlarmId(LoopCodeAlarmInfo loopCodeAlarmInfo)
        {
            ulong alarmId = alarmId_LoopCodeError;
            alarmId += ((ulong)loopCodeAlarmInfo.loopCodeAlarmStruct.FaultType) << (8 * 4);
            alarmId += (ulong)loopCodeAlarmInfo.loopCodeAlarmStruct.FaultLoopID;
            return alarmId;
        }

        private void PublishLoopCodeAlarmInfo()
        {
            if (OnLoopCodeAlarmHandle_CSM != null)
            {
                OnLoopCodeAlarmHandle_CSM(DicLoopCodeAlarmInfos);

            }
        }

		/// <summary>
		/// Runs on the writer thread, and only for SYSTEM variables named in the config. The first
		/// sighting writes the bare value with an empty duration; later records are written only on
		/// a change, as "old--&gt;new" with the time the old value lasted.
		/// </summary>
		private void ProcessSysVariableAndWriteToDB(ICbiVar var)
		{

			if (var.Type == CbiVarType.SYSTEM)
			{
				if (SystemVariableList.Contains(var.Id))
				{
					String streamId = "";
					if (DicCBISysVarValue.ContainsKey(var.Id))
					{
						if (DicCBISysVarValue[var.Id] != var.Value)
						{
							String subSystem = var.CbiId;
							// Durations and times come from when the writer thread takes the entry
							// off the queue, not from when the frame arrived, so a backlog delays
							// them.
							String duration = (DateTime.Now - DicCBISysVarStartTime[var.Id]).ToString();
							DateTime collectTime = DateTime.Now;
							DicCBISysVarStartTime[var.Id] = collectTime;
							String varName = var.Id;
							String status = DicBitValue[DicCBISysVarValue[var.Id]] + "-->" + DicBitValue[var.Value];
							DicCBISysVarValue[var.Id] = var.Value;
							CbiStatLogRecord record = CbiStatRecordFactory.CreateOutputRecord(streamId, subSystem, collectTime, collectTime.Ticks, duration, varName, status);
							sdmDataAccess.WriteRecordToDatabase(record, DatabaseInnerType.SdmProject, TableName.CBI_STAT, WriteWay.Append);
						}
					}
					else
					{
						DicCBISysVarValue.Add(var.Id, var.Value);
						DicCBISysVarStartTime.Add(var.Id, DateTime.Now);

						String subSystem = var.CbiId;
						String duration = "";
						DateTime collectTime = DateTime.Now;
						String varName = var.Id;
						String status = DicBitValue[var.Value];
						CbiStatLogRecord record = CbiStatRecordFactory.CreateOutputRecord(streamId, subSystem, collectTime, collectTime.Ticks, duration, varName, status);
						sdmDataAccess.WriteRecordToDatabase(record, DatabaseInnerType.SdmProject, TableName.CBI_STAT, WriteWay.Append);

					}
				}
			}
		}

		private void ProcessCollectVariableAndWriteToDB(ICbiVar var)
		{
			// The test is bitwise, so a type that carries the DI flag together with other flags
			// still counts.
			if ((var.Type & CbiVarType.DI) == CbiVarType.DI)
			{
				if (CollectVariableList.Contains(var.Id) == false)
				{
					CollectVariableList.Add(var.Id);
				}

				UInt32 StreamId = 0;
				UInt32 ProcedureId = 0;
				if (DicCBICollectVarValue.ContainsKey(var.Id))
				{
					if (DicCBICollectVarValue[var.Id] != var.Value)
					{
						String status = DicBitValue[DicCBICollectVarValue[var.Id]] + "-->" + DicBitValue[var.Value];
						DicCBICollectVarValue[var.Id] = var.Value;
						String CollectInputType = "";
						String IOType = "";
						// The id is split on '_'. The second-to-last segment picks the class, and
						// the last segment picks VI or VOI; "A_B_VI" looks up "B" and gives the VI
						// input type. An id without '_' makes ElementAt(-1) throw after the stored
						// value has been updated, and ProcessCbiVar logs it.
						List<string> IOnameList = var.Id.Split('_').ToList();
						if (DicIOBitClassify.ContainsKey(IOnameList.ElementAt(IOnameList.Count - 2)))
						{
							IOType = string.Format("({0})", DicIOBitClassify[IOnameList.ElementAt(IOnameList.Count - 2)]);
						}
						else
						{
							IOType = "(CBIRK_CbiVarClass_Other)";
						}
						String portId = var.Id;
						if (IOnameList.ElementAt(IOnameList.Count - 1) == "VI")
						{
							CollectInputType = "(CBIRK_CbiVarCollectInputType_VI)";
						}
						else if (IOnameList.ElementAt(IOnameList.Count - 1) == "VOI")
						{
							CollectInputType = "(CBIRK_CbiVarCollectInputType_VOI)";
						}
                        // The old value's lifetime is measured from the previous change or the
                        // first sighting; the start time is then reset to now.
                        String processDuration = (DateTime.Now - DicCBICollectVarStartTime[var.Id]).ToString();
						DateTime collectTime = DateTime.Now;
						DicCBICollectVarStartTime[var.Id] = collectTime;
						String subSystem = var.CbiId;
						// Stream and procedure ids are always zero here, and ProcedureId fills two
						// arguments.
						BiStarCollectRecord record = CollectRecordFactory.CreateCollectRecord(StreamId, ProcedureId, ProcedureId, portId, status, CollectInputType,
																	IOType, collectTime, collectTime.Ticks, processDuration, subSystem);
						sdmDataAccess.WriteRecordToDatabase(record, DatabaseInnerType.SdmProject, TableName.BI_STAR_COLLECT_INPUT, WriteWay.Append);
					}

				}
				else
				{
					// First sighting: the value and start time are stored, and a record is written
					// with no transition or duration.
					DicCBICollectVarValue.Add(var.Id, var.Value);
					DicCBICollectVarStartTime.Add(var.Id, DateTime.Now);

					String status = DicBitValue[var.Value];
					String CollectInputType = "";
					String IOType = "";
					List<string> IOnameList = var.Id.Split('_').ToList();
					if (DicIOBitClassify.ContainsKey(IOnameList.ElementAt(IOnameList.Count - 2)))
					{
						IOType = string.Format("({0})", DicIOBitClassify[IOnameList.ElementAt(IOnameList.Count - 2)]);
					}
					else
					{
						IOType = "(CBIRK_CbiVarClass_Other)";
					}
					String portId = var.Id;
					if (IOnameList.ElementAt(IOnameList.Count - 1) == "VI")
					{
						CollectInputType = "(CBIRK_CbiVarCollectInputType_VI)";
					}
					else if (IOnameList.ElementAt(IOnameList.Count - 1) == "VOI")
					{
						CollectInputType = "(CBIRK_CbiVarCollectInputType_VOI)";
					}
					String processDuration = "";
					DateTime collectTime = DateTime.Now;
					String subSystem = var.CbiId;
					BiStarCollectRecord record = CollectRecordFactory.CreateCollectRecord(StreamId, ProcedureId, ProcedureId, portId, status, CollectInputType,
																	IOType, collectTime, collectTime.Ticks, processDuration, subSystem);
					sdmDataAccess.WriteRecordToDatabase(record, DatabaseInnerType.SdmProject, TableName.BI_STAR_COLLECT_INPUT, WriteWay.Append);
				}
			}
		}

		private void ProcessOutputVariableAndWriteToDB(ICbiVar var)
		{
			// Mirror of the collect path for variables carrying the DO flag: same id-based class
			// lookup and same change rule, but no input type.
			if ((var.Type & CbiVarType.DO) == CbiVarType.DO)
			{
				if (OutputVariableList.Contains(var.Id) == false)
				{
					OutputVariableList.Add(var.Id);
				}

				UInt32 StreamId = 0;
				UInt32 ProcedureId = 0;
				if (DicCBIOutputVarValue.ContainsKey(var.Id))
				{
					if (DicCBIOutputVarValue[var.Id] != var.Value)
					{
						String status = DicBitValue[DicCBIOutputVarValue[var.Id]] + "-->" + DicBitValue[var.Value];
						DicCBIOutputVarValue[var.Id] = var.Value;
						String IOType = "";
						List<string> IOnameList = var.Id.Split('_').ToList();
						if (DicIOBitClassify.ContainsKey(IOnameList.ElementAt(IOnameList.Count - 2)))
						{
							IOType = string.Format("({0})", DicIOBitClassify[IOnameList.ElementAt(IOnameList.Count - 2)]);
						}
						else
						{
							IOType = "(CBIRK_CbiVarClass_Other)";
						}
						String portId = var.Id;
						String OutputDuration = (DateTime.Now - DicCBIOutputVarStartTime[var.Id]).ToString();
						DateTime OutputTime = DateTime.Now;
						DicCBIOutputVarStartTime[var.Id] = OutputTime;
						String subSystem = var.CbiId;
						IOutputRecord record = OutputRecordFactory.CreateOutputRecord(StreamId, ProcedureId, ProcedureId, portId, status, IOType, OutputTime,
																	OutputTime.Ticks, OutputDuration, subSystem);
						sdmDataAccess.WriteRecordToDatabase(record, DatabaseInnerType.SdmProject, TableName.BI_STAR_OUTPUT, WriteWay.Append);
					}
				}
				else
				{
					DicCBIOutputVarValue.Add(var.Id, var.Value);
					DicCBIOutputVarStartTime.Add(var.Id, DateTime.Now);

					String status = DicBitValue[var.Value];
					String IOType = "";
					List<string> IOnameList = var.Id.Split('_').ToList();
					if (DicIOBitClassify.ContainsKey(IOnameList.ElementAt(IOnameList.Count - 2)))
					{
						IOType = string.Format("({0})", DicIOBitClassify[IOnameList.ElementAt(IOnameList.Count - 2)]);
					}
					else
					{
						IOType = "(CBIRK_CbiVarClass_Other)";
					}
					String portId = var.Id;
					String OutputDuration = "";
					DateTime OutputTime = DateTime.Now;
					String subSystem = var.CbiId;
					IOutputRecord record = OutputRecordFactory.CreateOutputRecord(StreamId, ProcedureId, ProcedureId, portId, status, IOType, OutputTime,
																OutputTime.Ticks, OutputDuration, subSystem);
					sdmDataAccess.WriteRecordToDatabase(record, DatabaseInnerType.SdmProject, TableName.BI_STAR_OUTPUT, WriteWay.Append);
				}
			}
		}

		/// <summary>
		/// Runs on the decoding thread for every realtime variable of CBIA or CBIB, whether or not
		/// it changed. The first call for a variable only starts its timer. Later changed values
		/// become RealtimeCbiVar entries that are kept until the end of the frame set.
		/// </summary>
		private void ProcessCbiVariable(ICbiVar var)
		{
			if (DicRealtimeCbiVarStartTime.ContainsKey(var))
			{
				if (var.IsChanged)
				{
					RealtimeCbiVar realtimecbivar = new RealtimeCbiVar();
					realtimecbivar.CodeName = var.Id;
					realtimecbivar.SubSystem = var.CbiId;
					realtimecbivar.CodeType = var.Type.ToString();
					// The old value is taken to be the opposite of the new one, so the status
					// reads "0-->1" or "1-->0".
					realtimecbivar.Status = DicBitValue[!var.Value] + "-->" + DicBitValue[var.Value];
					realtimecbivar.Duration = (DateTime.Now - DicRealtimeCbiVarStartTime[var]).ToString();
					DateTime startTime = DateTime.Now;
					// The timer restarts even when the entry below is dropped as a duplicate.
					DicRealtimeCbiVarStartTime[var] = startTime;
					realtimecbivar.StartTime = startTime;
					realtimecbivar.VarValue = DicBitValue[var.Value];
					realtimecbivar.IsChanged = true;
					// If a variable changes in two frames before an end flag, the second change is
					// logged and dropped, because the dictionary is cleared only at the end flag.
					if (DicRealtimeCbiVar.ContainsKey(var))
					{
						log.ErrorFormat("Duplicated Cbi Var: CbiId = {0}, Var = {1}", var.CbiId, var.Id);
					}
					else
					{
						DicRealtimeCbiVar.Add(var, realtimecbivar);
					}
				}
			}
			else
			{
				DicRealtimeCbiVarStartTime.Add(var, System.DateTime.Now);
			}
			// Every variable is checked against both HMI names, but only the one whose id matches
			// does anything.
			ProcessHmiMainStatusChangeAlarm(var, HmiA);
			ProcessHmiMainStatusChangeAlarm(var, HmiB);
		}

		/// <summary>
		/// Acts only when the main flag variable is true. The first value seen is stored. A later
		/// difference queues an Active alarm and then a LostActive alarm under the same id, which
		/// is chosen from the HMI name, the source and the old value. Changes made while the flag
		/// is false are not tracked and show up at the next comparison.
		/// </summary>
		private void ProcessHmiMainStatusChangeAlarm(ICbiVar var, string HmiName)
		{
			if (var.Id == HmiName)
			{
				// A variable list without SRA_VOI makes this indexer throw, and Update's catch
				// logs it, ending the rest of the frame.
				if (this._allCbiVarDictionary[cbiACageMainFlag].Value)
				{
					if (DicHmiStatus.ContainsKey(HmiName))
					{
						if (DicHmiStatus[HmiName] != var.Value)
						{
							var OldValue = DicHmiStatus[HmiName];
							var NewValue = !OldValue;
							ulong HmiAlarmId = GetHmiAlarmId(HmiName, var.CbiId, OldValue);

							var FormatString = string.Format("({0}|{1}|{2}|({3})|({4}))", "CBIRK_HMIHostAndBackupFormat",
														var.CbiId, HmiName, DicHmiStatusParas[OldValue], DicHmiStatusParas[NewValue]);
							Model.Alarm HmiAlarmActive = new Model.Alarm
							{
								AlarmId = HmiAlarmId,
								AlarmStatus = AlarmStatus.Active,
								AlarmLevel = AlarmLevel.Info,
								AlarmType = AlarmType.Application,
								ActiveTime = DateTime.Now,
								Description = FormatString
							};
							// The two alarms are queued under separate locks; the queue keeps them
							// in order, and ProcessAlarm is its only reader.
							lock (hmiMainAlarmQueue) hmiMainAlarmQueue.Enqueue(HmiAlarmActive);

							Model.Alarm HmiAlarmClear = new Model.Alarm
							{
								AlarmId = HmiAlarmId,
								AlarmStatus = AlarmStatus.LostActive,
								AlarmLevel = AlarmLevel.Info,
								AlarmType = AlarmType.Application,
								ActiveTime = DateTime.Now,
								Description = FormatString
							};
							lock (hmiMainAlarmQueue) hmiMainAlarmQueue.Enqueue(HmiAlarmClear);


							DicHmiStatus[HmiName] = var.Value;
						}
					}
					else
					{
						DicHmiStatus.Add(HmiName, var.Value);
					}
				}
			}
		}

		/// <summary>
		/// Drains the HMI alarm queue on a background thread, polling every 100 ms when empty. The
		/// queue is taken under its own lock, as the decoding thread fills it.
		/// </summary>
		private void ProcessAlarm()
		{
			while (true)
			{
				// Count is read without the lock. That is enough here because this thread is the
				// only one that dequeues, so a count above zero stays above zero until it takes an
				// item.
				if (hmiMainAlarmQueue.Count > 0)
				{
					Model.Alarm alarm;
					lock (hmiMainAlarmQueue) alarm = hmiMainAlarmQueue.Dequeue();
					if (alarm != null)
					{
						alarmPlatform.OnPublishAlarm(alarm);
					}
					else
					{
						log.Debug("hmiMainAlarm is null");
					}
				}
				else
				{
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// One entry is dequeued under the lock, and the database writes happen after the lock is
		/// released, so slow writes never block the decoding thread. The thread polls every 20 ms
		/// when the queue is empty.
		/// </summary>
		private void ProcessCbiVar()
		{
			while (true)
			{
				ICbiVar cbiVar = null;
				var lockTaken = false;
				try
				{
					System.Threading.Monitor.Enter(cbiVarQueue, ref lockTaken);
					if (cbiVarQueue.Count > 0)
					{
						cbiVar = cbiVarQueue.Dequeue();
					}
				}
				finally
				{
					if (lockTaken)
						System.Threading.Monitor.Exit(cbiVarQueue);
				}

				if (cbiVar != null)
				{
					try
					{
						// Each writer checks the variable type itself, so one entry can produce
						// several records. An exception in one writer skips the writers after it
						// for that entry only.
						ProcessSysVariableAndWriteToDB(cbiVar);
						ProcessCollectVariableAndWriteToDB(cbiVar);
						ProcessOutputVariableAndWriteToDB(cbiVar);
					}
					catch (Exception ex)
					{
						log.ErrorFormat("ProcessCbiVar Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
					}
				}
				else
				{
					Thread.Sleep(20);
				}
			}
		}

		/// <summary>
		/// Each of the eight combinations of HMI name, CBIA or CBIB, and old value has its own
		/// fixed id, so host-to-backup and backup-to-host differ. Any other name or source gives 0.
		/// </summary>
		private ulong GetHmiAlarmId(string HmiName, string Subsystem, bool HmiValue)
		{
			ulong HmiAlarmId = 0;
			if (HmiName == HmiA && Subsystem == "CBIA" && HmiValue == true)
			{
				HmiAlarmId = 2305843009213694007;
			}
			if (HmiName == HmiA && Subsystem == "CBIA" && HmiValue == false)
			{
				HmiAlarmId = 2305843009213694008;
			}
			if (HmiName == HmiB && Subsystem == "CBIA" && HmiValue == true)
			{
				HmiAlarmId = 2305843009213694009;
			}
			if (HmiName == HmiB && Subsystem == "CBIA" && HmiValue == false)
			{
				HmiAlarmId = 2305843009213694010;
			}

			if (HmiName == HmiA && Subsystem == "CBIB" && HmiValue == true)
			{
				HmiAlarmId = 2305843009213694011;
			}
			if (HmiName == HmiA && Subsystem == "CBIB" && HmiValue == false)
			{
				HmiAlarmId = 2305843009213694012;
			}
			if (HmiName == HmiB && Subsystem == "CBIB" && HmiValue == true)
			{
				HmiAlarmId = 2305843009213694013;
			}
			if (HmiName == HmiB && Subsystem == "CBIB" && HmiValue == false)
			{
				HmiAlarmId = 2305843009213694014;
			}
			return HmiAlarmId;
		}

		/// <summary>
		/// 串行端口消息第二版新增的，现场错误信息显示
		/// </summary>
		private void HandleReceiveErrorDataMessage(byte[] data)
		{
			// 4-byte entries: cage address; kind (0 the cage, 1 an input bit, 2 an output bit); bit
			// index, ignored for the cage; flag. An entry that names no configured fault is skipped.
			for (int i = 0; i + 4 <= data.Length; i += 4)
			{
				IError error = null;
				if (data[i + 1] == 0)
				{
					error = GetCageError(data[i]);
				}
				else if (data[i + 1] == 1)
				{
					error = GetInputBitError(data[i], data[i + 2]);
				}
				else if (data[i + 1] == 2)
				{
					error = GetOutputBitError(data[i], data[i + 2]);
				}
				// Entries whose kind is unknown, or whose address or bit is not configured, leave
				// error null and are skipped.
				if (error != null)
				{
					error.IsError = data[i + 3] != 0;
				}
			}
			// The event fires after every error message, even one with no valid entries; trailing
			// bytes short of a full entry are ignored.
			if (CbiErrorInfoCompleted != null)
			{
				CbiErrorInfoCompleted();
			}
		}

		/// <summary>
		/// Reads a big-endian 16-bit value; bytes 0x01 0x2C give 300. Reading past the end of the
		/// array throws.
		/// </summary>
		private ushort ReadUint16(byte[] value, int startIndex)
		{
			ushort ret = value[startIndex];
			ret <<= 8;
			ret |= value[startIndex + 1];

			return ret;
		}

		/// <summary>
		/// 重置连接状态
		/// </summary>
		public void Reset()
		{
			// All values are cleared first. Setting the cycle to 0 then clears IsChanged and
			// notifies, but only if the cycle was not already 0.
			this._allCbiVarArray.Apply(v => v.Value = false);
			CurrentCycle = 0;
		}

		/// <summary>
		/// 全局信息接收成功事件
		/// </summary>
		public event Action CbiUpdateCompleted;

		/// <summary>
		/// 最核心事件，所有的黄表和灰表都ok之后，才会去抛开始监控的事件
		/// </summary>
		public event Action CbiStartDetectSync;


		/// <summary>
		/// CBI错误信息接口接收成功事件
		/// </summary>
		public event Action CbiErrorInfoCompleted;

		/// <summary>
		/// VIO接收完成事件， 监控VIO连接， 以便发生聚合变化误报警
		/// </summary>
		public event Action<bool> CbiAlarm_VIO;
		#endregion

		public int ErrorCount
		{
			get
			{
				// Counts each cage entry once plus every input and output bit entry under it.
				return this._cageErrorCollection.Sum(v => v.InputBitErrorCollection.Count + v.OutputBitErrorCollection.Count)
					+ this._cageErrorCollection.Count;
			}
		}

		public IError GetCageError(byte address)
		{
			// Each cage Id is parsed as hex, so "1A" matches address 26; an Id that is not a hex
			// byte throws. The first match wins.
			return this._cageErrorCollection.FirstOrDefault(v => Convert.ToByte(v.Id, 16) == address);
		}

		public IError GetInputBitError(byte address, byte index)
		{
			var error = this._cageErrorCollection.FirstOrDefault(v => Convert.ToByte(v.Id, 16) == address);
			// A bit index beyond the cage's list returns null, not an exception.
			if (error != null && error.InputBitErrorCollection.Count > index)
			{
				return error.InputBitErrorCollection[index];
			}
			else
			{
				return null;
			}
		}

		public IError GetOutputBitError(byte address, byte index)
		{
			var error = this._cageErrorCollection.FirstOrDefault(v => Convert.ToByte(v.Id, 16) == address);
			if (error != null && error.OutputBitErrorCollection.Count > index)
			{
				return error.OutputBitErrorCollection[index];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Searches cage by cage, checking the cage, then its inputs, then its outputs, and returns
		/// the first entry with that Index.
		/// </summary>
		public IError GetError(int index)
		{
			foreach (var cage in this._cageErrorCollection)
			{
				if (cage.Index == index)
				{
					return cage;
				}

				foreach (var inputBitError in cage.InputBitErrorCollection)
				{
					if (inputBitError.Index == index)
					{
						return inputBitError;
					}
				}
				foreach (var outputBitError in cage.OutputBitErrorCollection)
				{
					if (outputBitError.Index == index)
					{
						return outputBitError;
					}
				}
			}

			return null;
		}

		public IError GetError(string id)
		{
			foreach (var cage in this._cageErrorCollection)
			{
				if (cage.Id == id)
				{
					return cage;
				}
				foreach (var inputBitError in cage.InputBitErrorCollection)
				{
					if (inputBitError.Id == id)
					{
						return inputBitError;
					}
				}
				foreach (var outputBitError in cage.OutputBitErrorCollection)
				{
					if (outputBitError.Id == id)
					{
						return outputBitError;
					}
				}
			}

			return null;
		}

		public IList<IError> GetAllError()
		{
			// Entries are ordered by Index; if two share an Index, the one visited later replaces
			// the earlier one.
			var sortedList = new System.Collections.Generic.SortedList<int, IError>();

			foreach (var cage in this._cageErrorCollection)
			{
				sortedList[cage.Index] = cage;
				foreach (var inputBitError in cage.InputBitErrorCollection)
				{
					sortedList[inputBitError.Index] = inputBitError;
				}
				foreach (var outputBitError in cage.OutputBitErrorCollection)
				{
					sortedList[outputBitError.Index] = outputBitError;
				}
			}

			return sortedList.Values;
		}

		/// <summary>
		/// Update cbi data all or change var from first scp file. this function not notify event.
		/// </summary>
		public void UpdateFirstCbiVar(byte[] data, uint swVersion)
		{
			// Version 0x23020604 and below use MsgHeader and Size minus 4 for every message type,
			// including the two versions where Update sizes full data from the bit range instead.
			// Only full and change frames are used.
			if (swVersion <= 0x23020604)
			{
				var startIndex = 0;
				try
				{
                    MsgHeader msgHeader;
                    startIndex += RawSerializer.RawDeserialize(data, startIndex, out msgHeader, SerializerEndian.Big);
                    var variableData = new byte[msgHeader.Size - 4];
					Array.Copy(data, startIndex, variableData, 0, msgHeader.Size - 4);

					if (msgHeader.MsgType == 0x51)
					{
						// all data
						startIndex = 0;
						MsgCbiAllDataHeader allDataHeader;
						startIndex += RawSerializer.RawDeserialize(variableData, startIndex, out allDataHeader, SerializerEndian.Big);
						// Only values are set; the CurrentCycle setter still notifies and clears
						// IsChanged on a new cycle.
						CurrentCycle = (int)allDataHeader.CycleNumber;
						log.DebugFormat("Receive {0} Full data, Cycle {1} (0x{1:X})", Id, CurrentCycle);

						for (var index = allDataHeader.StartBitIndex; index <= allDataHeader.EndBitIndex; index++)
						{
							var var = this.GetVar(index);
							if (var != null)
							{
								var.Value = variableData.IsSet(index - allDataHeader.StartBitIndex + startIndex * 8);
							}
						}
					}
					else if (msgHeader.MsgType == 0x52)
					{
						// var data
						startIndex = 0;
						MsgCbiVarDataHeader varDataHeader;
						startIndex += RawSerializer.RawDeserialize(variableData, startIndex, out varDataHeader, SerializerEndian.Big);
						CurrentCycle = (int)varDataHeader.CycleNumber;
						log.DebugFormat("Receive {0} change data, cycle {1}", Id, CurrentCycle);

						for (int index = 0; index < varDataHeader.VarNum; ++index)
						{
							int v = ReadUint16(variableData, startIndex + index * 2);
							var varIndex = v >> 1;
                            bool value = ((v & 0x01) == 0 ? false : true);

							var var = this.GetVar(varIndex);
							if (var != null)
							{
								var.Value = value;
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.ErrorFormat("UpdateFirstCbiVar Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				}
			}
			else
			{
				var startIndex = 0;
				try
				{
                    MsgHeaderV2 msgHeader;
                    startIndex += RawSerializer.RawDeserialize(data, startIndex, out msgHeader, SerializerEndian.Big);
                    var variableData = new byte[msgHeader.Size - 4];
                    Array.Copy(data, startIndex, variableData, 0, msgHeader.Size - 4);

                    if (msgHeader.MsgType == 0x51)
                    {
                        // all data
                        startIndex = 0;
                        MsgCbiAllDataHeader allDataHeader;
                        startIndex += RawSerializer.RawDeserialize(variableData, startIndex, out allDataHeader, SerializerEndian.Big);
                        CurrentCycle = (int)allDataHeader.CycleNumber;
                        log.DebugFormat("Receive {0} Full data, Cycle {1} (0x{1:X})", Id, CurrentCycle);

                        for (var index = allDataHeader.StartBitIndex; index <= allDataHeader.EndBitIndex; index++)
                        {
                            var var = this.GetVar(index);
                            if (var != null)
                            {
                                var.Value = variableData.IsSet(index - allDataHeader.StartBitIndex + startIndex * 8);
                            }
                        }
                    }
                    else if (msgHeader.MsgType == 0x52)
                    {
                        // var data
                        startIndex = 0;
                        MsgCbiVarDataHeader varDataHeader;
                        startIndex += RawSerializer.RawDeserialize(variableData, startIndex, out varDataHeader, SerializerEndian.Big);
                        CurrentCycle = (int)varDataHeader.CycleNumber;
                        log.DebugFormat("Receive {0} change data, cycle {1}", Id, CurrentCycle);

                        for (int index = 0; index < varDataHeader.VarNum; ++index)
                        {
                            int v = ReadUint16(variableData, startIndex + index * 2);
                            var varIndex = v >> 1;
                            bool value = ((v & 0x01) == 0 ? false : true);

                            var var = this.GetVar(varIndex);
                            if (var != null)
                            {
                                var.Value = value;
                            }
                        }
                    }
                }
                catch (Exception ex)
				{
					log.ErrorFormat("UpdateFirstCbiVar Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				}
			}
		}

		/// <summary>
		/// Update cbi data all or change var from last scp file. this function not notify event.
		/// </summary>
		public void UpdateCbiVar(byte[] data, uint swVersion, DateTime changeTime)
		{
			// Only full and change frames are turned into replay text; every other message type is
			// ignored.
			if (swVersion <= 0x23020604)
			{
				var startIndex = 0;
				try
				{
                    MsgHeader msgHeader;
                    startIndex += RawSerializer.RawDeserialize(data, startIndex, out msgHeader, SerializerEndian.Big);
                    var variableData = new byte[msgHeader.Size - 4];
					Array.Copy(data, startIndex, variableData, 0, msgHeader.Size - 4);

					if (msgHeader.MsgType == 0x51)
					{
						HandleLogDownloadFullData(variableData, changeTime);
					}
					else if (msgHeader.MsgType == 0x52)
					{
						HandleLogDownloadChangeData(variableData, changeTime);
					}
				}
				catch (Exception ex)
				{
					log.ErrorFormat("UpdateCbiVar Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				}
			}
			else
			{
				var startIndex = 0;
				try
				{
                    MsgHeaderV2 msgHeader;
                    startIndex += RawSerializer.RawDeserialize(data, startIndex, out msgHeader, SerializerEndian.Big);
                    var variableData = new byte[msgHeader.Size - 4];
                    Array.Copy(data, startIndex, variableData, 0, msgHeader.Size - 4);

                    if (msgHeader.MsgType == 0x51)
                    {
                        HandleLogDownloadFullData(variableData, changeTime);
                    }
                    else if (msgHeader.MsgType == 0x52)
                    {
                        HandleLogDownloadChangeData(variableData, changeTime);
                    }
                }
                catch (Exception ex)
				{
					log.ErrorFormat("UpdateCbiVar Error: {0}\r\n{1}", ex.Message, ex.StackTrace);
				}
			}
		}

        /// <summary>
        /// Replays a full frame without touching the sync dictionaries, the queues or any alarm.
        /// For CBIA and CBIB, each changed variable adds a numbered line, such as "101. NAME=1" for
        /// the bit at index 100.
        /// </summary>
        private void HandleLogDownloadFullData(byte[] data, DateTime changeTime)
		{
            var startIndex = 0;
            MsgCbiAllDataHeader allDataHeader;
            startIndex += RawSerializer.RawDeserialize(data, startIndex, out allDataHeader, SerializerEndian.Big);
			CurrentCycle = (int)allDataHeader.CycleNumber;
			log.DebugFormat("Receive {0} Full data, Cycle {1} (0x{1:X})", Id, CurrentCycle);

			var timeLineWritten = false;
			for (var index = allDataHeader.StartBitIndex; index <= allDataHeader.EndBitIndex; index++)
			{
				var var = this.GetVar(index);
				if (var != null)
				{
					var.Value = data.IsSet(index - allDataHeader.StartBitIndex + startIndex * 8);

					if (this.Id.Equals("CBIA") || this.Id.Equals("CBIB"))
					{
						if (var.IsChanged)
						{
							// The timestamp line is written once per frame, before its first
							// changed bit.
							if (!timeLineWritten)
							{
								LogDownloadCbiVarStr += string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}  [{1}]  更新：\r\n", changeTime, allDataHeader.CycleNumber);
								timeLineWritten = true;
							}
							LogDownloadCbiVarStr += string.Format("{0}. {1}={2}\r\n", index + 1, var.Id, DicBitValue[var.Value]);
						}
					}
				}
			}

			// The text may cover several frames and is sent only with the end-flagged frame; an
			// empty text sends nothing.
			if (allDataHeader.End_Flag == 0x55)
			{
				if (this.Id.Equals("CBIA") || this.Id.Equals("CBIB"))
				{
					if (LogDownloadCbiVarStr.Length > 0)
					{
						if (this.TransDataToLogDownload != null)
						{
							this.TransDataToLogDownload(this.Id, LogDownloadCbiVarStr);
						}
						LogDownloadCbiVarStr = "";
					}
				}
			}
		}
        private void HandleLogDownloadChangeData(byte[] data, DateTime changeTime)
		{
            var startIndex = 0;
            MsgCbiVarDataHeader varDataHeader;
            startIndex += RawSerializer.RawDeserialize(data, startIndex, out varDataHeader, SerializerEndian.Big);
			CurrentCycle = (int)varDataHeader.CycleNumber;
			log.DebugFormat("Receive {0} change data, cycle {1}", Id, CurrentCycle);

			var timeLineWritten = false;
			// Entries are decoded as in HandleReceiveVarDataMessage, with the index in the upper
			// 15 bits and the value in the low bit.
			for (int index = 0; index < varDataHeader.VarNum; ++index)
			{
				int v = ReadUint16(data, startIndex + index * 2);
				var varIndex = v >> 1;
                bool value = ((v & 0x01) == 0 ? false : true);

				var var = this.GetVar(varIndex);
				if (var != null)
				{
					var.Value = value;

					if (this.Id.Equals("CBIA") || this.Id.Equals("CBIB"))
					{
						if (var.IsChanged)
						{
							// The time header is added once per frame, before its first changed
							// entry; the number shown is the variable's, as in full data.
							if (!timeLineWritten)
							{
								LogDownloadCbiVarStr += string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}  [{1}]  更新：\r\n", changeTime, varDataHeader.CycleNumber);
								timeLineWritten = true;
							}
							LogDownloadCbiVarStr += string.Format("{0}. {1}={2}\r\n", varIndex + 1, var.Id, DicBitValue[var.Value]);
						}
					}
				}
			}

			// As with full data, the accumulated text goes out only when the frame set ends, and
			// is then emptied.
			if (varDataHeader.End_Flag == 0x55)
			{
				if (this.Id.Equals("CBIA") || this.Id.Equals("CBIB"))
				{
					if (LogDownloadCbiVarStr.Length > 0)
					{
						if (this.TransDataToLogDownload != null)
						{
							this.TransDataToLogDownload(this.Id, LogDownloadCbiVarStr);
						}
						LogDownloadCbiVarStr = "";
					}
				}
			}
		}
	}
}
