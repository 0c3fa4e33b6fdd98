using System.Collections.Generic;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// 逻辑表达式接口
    /// </summary>
    public interface ILogicExpression
    {
        /// <summary>
        /// 表达式字符串
        /// </summary>
        string ExpressionStr { get; }
        /// <summary>
        /// 结果变量
        /// </summary>
        ICbiVar ResultVar { get; }
        /// <summary>
        /// 表达式中用到的参数变量
        /// </summary>
        ICollection<ICbiVar> ParamVars { get; }
    }
}
