/*
 * A logic tree node shows its bound variable as "Id(0/1)" and keeps that label current. Init
 * subscribes the node to the variable's PropertyChanged event. On each change, the node rebuilds
 * its Name and re-notifies LogicExpression so that views re-read the expression text. Dispose
 * removes the subscription.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;

namespace United.DM.SDM.CbiPlatform
{
    /// <summary>
    /// 逻辑树节点接口
    /// </summary>
    public interface ILogicTreeNode : IDisposable
    {
        /// <summary>
        /// 逻辑树节点字符串
        /// 有操作数节点为操作数字符串
        /// 没有操作数节点为变量值字符串
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// 节点对应逻辑表达式
        /// </summary>
        ILogicExpression LogicExpression { get; }
        /// <summary>
        /// 子节点
        /// </summary>
        List<ILogicTreeNode> Children { get; }
        void Init(ILogicExpression expression, ICbiVar resultVar);
    }

    [System.Diagnostics.DebuggerDisplay("Name: {Name}")]
    public class LogicTreeNode : PropertyChangedBase, ILogicTreeNode
    {
        ICbiVar _cbiVar = null;
        string _name;
        List<ILogicTreeNode> children;
        ILogicExpression expression;

        public LogicTreeNode()
        {
            Children = new List<ILogicTreeNode>();
        }

        public List<ILogicTreeNode> Children { get => children; private set => children = value; }
        public string Name
        {
            get { return _name; }
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }
        }
        public ILogicExpression LogicExpression { get => expression; private set => expression = value; }

        public void Init(ILogicExpression expression, ICbiVar resultVar)
        {
            this.LogicExpression = expression;
            // When resultVar is null, Name stays unset, no handler is attached, and Dispose does
            // nothing.
            if (resultVar != null)
            {
                _cbiVar = resultVar;
                Name = string.Format("{0}({1})", resultVar.Id, resultVar.Value ? 1 : 0);
                _cbiVar.PropertyChanged += VarPropertyChanged;
            }
        }

        private void VarPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This runs for a change to any property of the variable, not only Value. The Name
            // setter raises nothing if the text is the same. For example, K1 turning true changes
            // Name from "K1(0)" to "K1(1)".
            Name = string.Format("{0}({1})", _cbiVar.Id, _cbiVar.Value ? 1 : 0);
            NotifyOfPropertyChange(() => LogicExpression);
        }

        public void Dispose()
        {
            if (_cbiVar != null)
            {
                // Removing the handler stops the variable from holding a reference to this node.
                _cbiVar.PropertyChanged -= VarPropertyChanged;
            }
        }
    }
}
