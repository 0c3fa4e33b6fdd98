/*
 * Holds the error state of a single bit, identified by a string id and an integer index fixed at
 * construction. Setting IsError to a different value stores it, marks the bit as changed and
 * raises a property change notification; IsChanged stays true until a caller clears it.
 */
using System;
using Caliburn.Micro;

namespace United.DM.SDM.CbiPlatform
{
    public class BitError : PropertyChangedBase, IError
    {
        #region Construction
        public BitError(string id, int index)
        {
            this.Id = id;
            this.Index = index;
        }
        #endregion


        #region Properties
        public String Id
        {
            get { return this.id; }
            private set { this.id = value; }
        }

        public int Index
        {
            get { return this.index; }
            private set { this.index = value; }
        }

        public bool IsError
        {
            get { return this._isError; }
            set
            {
                // Assigning the current value does nothing, so IsChanged is only set and listeners
                // are only notified on a real change.
                if (value != this._isError)
                {
                    this._isError = value;
                    this.IsChanged = true;
                    this.NotifyOfPropertyChange(() => IsError);
                }
            }
        }

        public bool IsChanged
        {
            get { return this.isChanged; }

            set { this.isChanged = value; }
        }
        #endregion


        #region Fields
        /// <summary>
        /// 错误标志位
        /// </summary>
        private bool _isError;

        private String id;

        private int index;

        private bool isChanged;
        #endregion
    }
}
