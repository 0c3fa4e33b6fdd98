/*
 * The constructor makes the empty lists and then starts Load. Load reads the shared variable list
 * once and records which positions are communication inputs and outputs. For each Cbi element it
 * then builds a separate set of variables, expressions and cage and bit errors, and adds the
 * resulting Cbi to cbiList. The query methods read cbiList and the communication lists as Load has
 * filled them so far. Two members raise events to subscribers: the RealtimeCbiVar setter and
 * TransferDataToLogDownload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// Builds the configured CBIs from Config/CbiConfig.xml and answers queries on them. Loading
    /// runs on a thread of its own, since every Cbi asks IoC for the program's ICbiManager, which
    /// may be this very one; CbiManagerInitSuccess turns true once every Cbi is made.
    /// </summary>
    [Export(typeof(ICbiManager))]
    public class CbiManager : ICbiManager
    {
        private readonly ILog log = LogManager.GetLogger("CbiManager");
        private List<ICbi> cbiList = new List<ICbi>();
        private List<RealtimeCbiVar> realtimeCbiVar = new List<RealtimeCbiVar>();

        public CbiManager()
        {
            Lst_CommInputVarStr = new List<string>();
            Lst_CommOutputVarStr = new List<string>();
            Lst_CommInputIdx = new List<int>();
            Lst_CommOutputIdx = new List<int>();
            LogDownloadCbiVar = new List<LogDownloadCbiVar>();
            // The lists are made before the thread starts because Load adds to them. As a
            // background thread it does not keep the process alive, and the constructor returns
            // before the XML is read.
            new Thread(Load) { Name = "cbiManagerLoadThread", IsBackground = true }.Start();
        }

        private void Load()
        {
            try
            {
                string folder = Path.GetDirectoryName(typeof(CbiManager).Assembly.Location);
                XElement root = XElement.Load(Path.Combine(folder, "Config/CbiConfig.xml"));
                // A missing attribute or element makes .Value or the call after it throw a
                // NullReferenceException, which ends the load through the catch below.
                CbiConfig.CbiDataVersion = root.Attribute("DataVersion").Value;

                var varElements = root.Element("Variables").Elements("Var").ToList();
                // i counts all Var elements, not only communication ones. For example, with A as
                // COMMI, B as another type and C as COMMI, Lst_CommInputVarStr becomes [A, C] and
                // Lst_CommInputIdx becomes [0, 2]. Enum.Parse throws on a type name that is not a
                // CbiVarType member.
                for (int i = 0; i < varElements.Count; i++)
                {
                    string id = varElements[i].Attribute("Id").Value;
                    var type = (CbiVarType)Enum.Parse(typeof(CbiVarType), varElements[i].Attribute("Type").Value);
                    if (type == CbiVarType.COMMI)
                    {
                        Lst_CommInputVarStr.Add(id);
                        Lst_CommInputIdx.Add(i);
                    }
                    else if (type == CbiVarType.COMMO)
                    {
                        Lst_CommOutputVarStr.Add(id);
                        Lst_CommOutputIdx.Add(i);
                    }
                }

                var syncDetectVars = root.Element("SyncDetect").Elements("Var").Select(v => v.Attribute("Id").Value).ToList();
                foreach (var cbiElement in root.Elements("Cbi"))
                {
                    string cbiId = cbiElement.Attribute("Id").Value;

                    // Variables in bit order: Cbi reads them by position.
                    var allCbiVars = new Dictionary<string, ICbiVar>();
                    // Every Cbi gets its own CbiVar objects tagged with its cbiId. A duplicate Id
                    // makes Dictionary.Add throw, which aborts the whole load.
                    foreach (var varElement in varElements)
                    {
                        string id = varElement.Attribute("Id").Value;
                        allCbiVars.Add(id, new CbiVar(id, cbiId, (CbiVarType)Enum.Parse(typeof(CbiVarType), varElement.Attribute("Type").Value)));
                    }

                    // Expressions in evaluation order, keyed by result variable.
                    var allExpressions = new Dictionary<string, ILogicExpression>();
                    // Each Cbi's expressions are built over that Cbi's own variable dictionary. A
                    // duplicate Result attribute throws as well.
                    foreach (var expressionElement in root.Element("Expressions").Elements("Expression"))
                    {
                        string resultId = expressionElement.Attribute("Result").Value;
                        allExpressions.Add(resultId, new LogicExpression(expressionElement.Attribute("Text").Value, resultId, allCbiVars, this));
                    }

                    // Each cage, then its input and its output bits, numbered through the whole list.
                    var cageErrors = new List<CageError>();
                    // One counter runs through cages and bits. For example, a first cage with
                    // Inputs 2 and Outputs 1 gets index 0, its bits get 1, 2 and 3, and the next
                    // cage gets 4. An Addr above 255 makes Convert.ToByte throw.
                    int index = 0;
                    foreach (var cageElement in root.Element("Cages").Elements("Cage"))
                    {
                        var cage = new CageError(Convert.ToByte(cageElement.Attribute("Addr").Value), index++);
                        int inputs = Convert.ToInt32(cageElement.Attribute("Inputs").Value);
                        int outputs = Convert.ToInt32(cageElement.Attribute("Outputs").Value);
                        for (int i = 0; i < inputs; i++)
                        {
                            cage.InputBitErrorCollection.Add(new BitError(string.Format("{0}_I{1}", cage.Id, i), index++));
                        }
                        for (int i = 0; i < outputs; i++)
                        {
                            cage.OutputBitErrorCollection.Add(new BitError(string.Format("{0}_O{1}", cage.Id, i), index++));
                        }
                        cageErrors.Add(cage);
                    }

                    // The DataSource attribute kept here is what GetCbiBySource matches against.
                    cbiList.Add(new Cbi(cbiId, cbiElement.Attribute("DataSource").Value, allCbiVars, cageErrors, allExpressions, syncDetectVars));
                }
                // This is set only after every Cbi element succeeds. If a step fails partway,
                // cbiList keeps the Cbis made so far and this flag stays false.
                CbiManagerInitSuccess = true;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the manager stays in place with
                // whatever was loaded.
                log.ErrorFormat("CbiManager load error: {0}\r\n{1}", ex.Message, ex.StackTrace);
            }
        }

        public IList<string> Lst_CommInputVarStr { get; set; }
        public IList<string> Lst_CommOutputVarStr { get; set; }
        public IList<int> Lst_CommOutputIdx { get; set; }
        public IList<int> Lst_CommInputIdx { get; set; }
        public bool CbiManagerInitSuccess { get; set; }
        public List<LogDownloadCbiVar> LogDownloadCbiVar { get; set; }

        public List<RealtimeCbiVar> RealtimeCbiVar
        {
            get { return realtimeCbiVar; }
            // Every assignment raises OnRefreshRealtimeVar on the assigning thread, even when the
            // same list is assigned again.
            set
            {
                realtimeCbiVar = value;
                OnRefreshRealtimeVar?.Invoke(value);
            }
        }

        public event RefreshRealtimeVar OnRefreshRealtimeVar;
        public event RefreshLogDownloadVar OnRefreshLogDownloadVar;

        public string GetCommInputVarName(int index)
        {
            // The index is a position in the communication input list, not a bit position. An
            // index out of range gives null instead of throwing.
            return index >= 0 && index < Lst_CommInputVarStr.Count ? Lst_CommInputVarStr[index] : null;
        }

        public string GetCommOutputVarName(int index)
        {
            return index >= 0 && index < Lst_CommOutputVarStr.Count ? Lst_CommOutputVarStr[index] : null;
        }

        public ICbi GetCbiById(string id)
        {
            return cbiList.FirstOrDefault(c => c.Id == id);
        }

        public ICbi GetCbiBySource(string source)
        {
            // This is a substring match in configuration order, so the first Cbi whose DataSource
            // contains source wins. An empty source matches the first Cbi.
            return cbiList.FirstOrDefault(c => c.DataSource.Contains(source));
        }

        public List<ICbi> GetCbiArray()
        {
            // This returns the manager's own list, so changes a caller makes to it change the
            // manager's list too.
            return cbiList;
        }

        public void TransferDataToLogDownload(string key, string logDownloadCbiVarStr)
        {
            // The list is replaced by a single entry rather than appended to, and subscribers then
            // get the same key and text.
            LogDownloadCbiVar = new List<LogDownloadCbiVar> { new LogDownloadCbiVar { Key = key, LogDownloadCbiVarStr = logDownloadCbiVarStr } };
            OnRefreshLogDownloadVar?.Invoke(key, logDownloadCbiVarStr);
        }
    }
}
