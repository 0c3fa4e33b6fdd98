/*
 * CbiVar is one named boolean variable of a CBI. It raises a property-change notification and sets
 * IsChanged only when its value really changes. LogicExpression ties a result variable to the
 * variables named in its expression string, and it registers itself in each of those variables'
 * Expressions lists, so a variable can reach every expression that depends on it. The constructor
 * looks every token up in the shared dictionary of all variables, so that dictionary must already
 * hold each result and parameter variable. ExpressionStr then rebuilds the text with each
 * variable's current 0/1 value appended.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;


namespace United.DM.SDM.CbiPlatform
{
    [System.Diagnostics.DebuggerDisplay("ID: {Id}")]
    public class CbiVar : PropertyChangedBase, ICbiVar
    {
        private string id;
        private string cbiId;
        private CbiVarType type;
        private bool value = false;
        private bool isChanged = false;
        private List<ILogicExpression> expressions;
        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="id">变量ID</param>
        /// <param name="cbiId">变量所属的CBI的Id</param>
        /// <param name="type">变量类型</param>
        public CbiVar(string id, string cbiId, CbiVarType type)
        {
            this.Id = id;
            this.CbiId = cbiId;
            this.Type = type;
            Expressions = new List<ILogicExpression>();
            // A new variable starts out as changed, so the first refresh treats it as needing
            // display. After that, only a real change in Value sets the flag again. The setter is
            // public, so callers can clear it.
            IsChanged = true;
        }
        #endregion

        #region 属性
        /// <summary>
        /// 变量ID
        /// </summary>
        public string Id { get => id; private set => id = value; }
        /// <summary>
        /// 变量所属的CBI的Id
        /// </summary>
        public string CbiId { get => cbiId; private set => cbiId = value; }
        /// <summary>
        /// 变量类型
        /// </summary>
        public CbiVarType Type { get => type; private set => type = value; }
        /// <summary>
        /// 布尔变量值
        /// </summary>
        public bool Value
        {
            get { return value; }
            set
            {
                // Writing the same value again does nothing: IsChanged stays as it is and no
                // notification is raised. For example, setting true on a variable that is already
                // true is ignored.
                if (value != this.value)
                {
                    this.value = value;
                    IsChanged = true;
                    // LogicTreeNode instances subscribed to this variable rename themselves on it.
                    NotifyOfPropertyChange(() => Value);
                }
            }
        }
        /// <summary>
        /// 变量名
        /// </summary>
        public string ExpressionName
        {
            get { return Id; }
        }
        /// <summary>
        /// 变量没有操作数,所以这里返回false
        /// </summary>
        public bool IsOperatorNode
        {
            get { return false; }
        }
        /// <summary>
        /// 变量变化状态
        /// </summary>
        public bool IsChanged { get => isChanged; set => isChanged = value; }
        /// <summary>
        /// 依存这个CBI变量的逻辑表达式集合
        /// </summary>
        public List<ILogicExpression> Expressions { get => expressions; private set => expressions = value; }
        #endregion
    }

    public class LogicExpression : ILogicExpression
    {
        ICbiManager cbiManager;
        #region 字段
        ICbiVar resultVar;
        ICollection<ICbiVar> paramVars;
        string _expressionStr;
        #endregion

        #region 属性
        /// <summary>
        /// 逻辑表达式字符串
        /// </summary>
        public string ExpressionStr
        {
            get
            {
                string expressionStr = _expressionStr;
                // Longer Ids are replaced first so that a shorter Id cannot break up a longer one.
                // With "A1+A", A1 takes index 0 and A takes index 1, giving "#0#+#1#". In the
                // other order, A would be replaced inside A1, giving "#0#1+#0#", and A1 would
                // never match. Count() here counts the characters of the Id.
                List<ICbiVar> paraList = ParamVars.OrderByDescending(u => u.Id.Count()).ToList();
                foreach (ICbiVar paramVar in paraList)
                {
                    // The first pass swaps each Id for a "#n#" placeholder, so the "Id(0/1)" text
                    // inserted in the second pass is never searched again for other Ids.
                    expressionStr = expressionStr.Replace(paramVar.Id, string.Format("#{0}#", paraList.IndexOf(paramVar)));
                }

                foreach (ICbiVar paramVar in paraList)
                {
                    // Example: "A+B" with A=1, B=0 becomes "A(1)+B(0)". The closing "#" keeps
                    // "#1#" from matching inside "#10#".
                    expressionStr = expressionStr.Replace(string.Format("#{0}#", paraList.IndexOf(paramVar)), string.Format("{0}({1})", paramVar.Id, paramVar.Value ? 1 : 0));
                }
                return expressionStr;
            }
        }
        /// <summary>
        /// 结果变量
        /// </summary>
        public ICbiVar ResultVar { get => resultVar; private set => resultVar = value; }
        /// <summary>
        /// 运算参数变量Id
        /// </summary>
        public ICollection<ICbiVar> ParamVars { get => paramVars; private set => paramVars = value; }
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="expression">表达式字符串</param>
        /// <param name="resultVarId">表达式结果变量Id</param>
        /// <param name="allCbiVarDictionary">整个配置文件中的所有变量集合</param>
        /// <param name="cbiManager">CBI管理器</param>
        public LogicExpression(string expression, string resultVarId, IDictionary<string, ICbiVar> allCbiVarDictionary, ICbiManager cbiManager)
        {
            this.cbiManager = cbiManager;
            // The result variable is checked first, and nothing is parsed if it is missing.
            if (allCbiVarDictionary.ContainsKey(resultVarId))
            {
                this.ResultVar = allCbiVarDictionary[resultVarId];
                _expressionStr = expression;
                ParamVars = new List<ICbiVar>();
                // The only separators are space, +, *, ~ and parentheses. "~A*(B+C)" splits into
                // "", "A", "", "B", "C", "". Distinct means a repeated Id is added and registered
                // only once. Any other character stays inside a token, so that token must match a
                // variable Id exactly or the constructor throws.
                string[] paraVars = expression.Split(' ', '+', '*', '~', '(', ')').Distinct().ToArray();
                for (int i = 0; i < paraVars.Count(); i++)
                {
                    string varId = paraVars[i];
                    if (string.IsNullOrEmpty(varId))
                    {
                        continue;
                    }
                    if(allCbiVarDictionary.ContainsKey(varId))
                    {
                        ICbiVar paramVar = allCbiVarDictionary[varId];
                        ParamVars.Add(paramVar);
                        // This expression is added to each parameter variable's Expressions list,
                        // so building it changes the shared variable objects.
                        paramVar.Expressions.Add(this);
                    }
                    else
                    {
                        // A token that is not empty but has no matching variable stops
                        // construction with an exception that names the token.
                        throw new Exception(string.Format("Can not find param var {0} of expression {1}!",varId,expression));
                    }
                }
            }
            else
            {
                throw new Exception(string.Format("Can not find result var {0} of expression {1}!", resultVarId, expression));
            }
        }
        #endregion
    }
}
