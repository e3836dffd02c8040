/*
 * A settable key–value pair struct marked Serializable, whose two properties simply read and write
 * private fields.
 */
using System;

namespace SyvoMex.Common.Infrastructure
{
    [Serializable]
	public struct KeyValuePairSerializable<TK, TV>
    {
        TV value;
        TK key;

        /// <summary>
        /// Chaining to this() zero-fills the fields, so the property setters can be called inside
        /// the struct constructor.
        /// </summary>
        public KeyValuePairSerializable(TK key, TV value)
            : this()
        {
            Key = key;
            Value = value;
        }
        public TK Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }
         
        public TV Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }
    }
}
