/*
 * Holds the error state of one cage, identified by a byte address and an index, together with
 * separate lists of input and output bit errors. IsError uses the same change tracking as a single
 * bit: a new value sets IsChanged and notifies listeners, and only a caller clears IsChanged. The
 * cage's own flag is stored on its own and is not computed from the bit lists.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;

namespace United.DM.SDM.CbiPlatform
{
    public class CageError : PropertyChangedBase, IError
    {
        #region Construction
        public CageError(byte addr, int index)
        {
            this._addr = addr;
            this.Index = index;

            // Both lists start empty and cannot be replaced from outside, but their contents can
            // still be changed through the getters.
            this.InputBitErrorCollection = new List<BitError>();
            this.OutputBitErrorCollection = new List<BitError>();
        }
        #endregion


        #region Properties
        public string Id
        {
            // Formats the address as 0x plus two uppercase hex digits, so address 10 gives "0x0A"
            // and 255 gives "0xFF".
            get { return string.Format("0x{0:X2}", this._addr); }
        }

        public byte Addr
        {
             get { return this._addr; }
        }

        public int Index
        {
            get { return index; }
            private set { index = value; }
        }

        public List<BitError> InputBitErrorCollection
        {
            get { return this.inputBitErrCollection; }
            private set { this.inputBitErrCollection = value; }
        }

        public List<BitError> OutputBitErrorCollection
        {
            get { return this.outputBitErrCollection; }
            private set { this.outputBitErrCollection = value; }
        }

        public bool IsError
        {
            get { return this._isError; }
            set
            {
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
        private byte _addr;
        /// <summary>
        /// 错误标志位
        /// </summary>
        private bool _isError;
        #endregion


        private int index;

        private List<BitError> inputBitErrCollection;

        private List<BitError> outputBitErrCollection;

        private bool isChanged;
        
    }
}
