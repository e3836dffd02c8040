/*
 * One item of an INDIGO property, as read from the items of a def/set...Vector message. An item
 * whose value the client sets keeps that value as pending until it is sent and the server answers with the
 * property's new values; CreateChange returns the pending value for the CHANGE message, or null
 * when the item is unchanged.
 */
using System.Runtime.Serialization;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    /// <summary>
    /// Item data model base class.
    /// </summary>
    [DataContract]
    public abstract class Item
    {
        /// <summary>
        /// One item of a CHANGE message.
        /// </summary>
        public class ChangeItem
        {
            public string name;
            public object value;
        }

        /// <summary>The name.</summary>
        [DataMember(Name = "name")]
        private string name = null;
        /// <summary>The label.</summary>
        [DataMember(Name = "label")]
        private string label = null;

        public string Name => name;
        public string Label => label;

        /// <summary>
        /// The change to send, or null when the client has not set the item.
        /// </summary>
        internal abstract ChangeItem CreateChange();

        /// <summary>
        /// Takes the values of the same item from a server message; a pending change is dropped once sent.
        /// </summary>
        internal virtual void Update(Item item)
        {
            label = item.label ?? label;
        }

        /// <summary>True once the pending value went into a CHANGE message.</summary>
        private bool changeBuilt = false;

        protected ChangeItem Change(object value)
        {
            changeBuilt = true;
            return new ChangeItem { name = name, value = value };
        }

        /// <summary>
        /// Whether a server message may drop the pending value: only once it has been sent, so that a
        /// message the server sent before it saw the change doesn't lose the change.
        /// </summary>
        protected bool PendingSent()
        {
            bool sent = changeBuilt;
            changeBuilt = false;
            return sent;
        }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// Number item: the value, the target the server regulates towards and the limits.
    /// </summary>
    [DataContract]
    public class NumberItem : Item
    {
        [DataMember(Name = "value")]
        private double value = 0;
        [DataMember(Name = "target")]
        private double? target = null;
        [DataMember(Name = "min")]
        private double min = 0;
        [DataMember(Name = "max")]
        private double max = 0;
        [DataMember(Name = "step")]
        private double step = 0;
        [DataMember(Name = "format")]
        private string format = null;
        /// <summary>Value set by the client and not yet sent back by the server.</summary>
        private double? newValue = null;

        public double Value
        {
            get { return newValue ?? value; }
            set { newValue = value; }
        }

        /// <summary>The value as the server last reported it (e.g. the sensor temperature), without a pending change.</summary>
        public double ReportedValue => value;
        /// <summary>The target value (e.g. the cooler set point): a pending change, else the server's target, else its value.</summary>
        public double Target => newValue ?? target ?? value;
        public double Min => min;
        public double Max => max;
        public double Step => step;
        public string Format => format;

        internal override ChangeItem CreateChange()
        {
            var pending = newValue;
            return pending.HasValue ? Change(pending.Value) : null;
        }

        internal override void Update(Item item)
        {
            base.Update(item);
            NumberItem other = (NumberItem)item;
            value = other.value;
            target = other.target ?? target;
            if (other.max > other.min)
            {
                min = other.min;
                max = other.max;
                step = other.step;
            }
            if (PendingSent())
            {
                newValue = null;
            }
        }
    }

    /// <summary>
    /// Switch item: on or off.
    /// </summary>
    [DataContract]
    public class SwitchItem : Item
    {
        [DataMember(Name = "value")]
        private bool value = false;
        /// <summary>Value set by the client and not yet sent back by the server.</summary>
        private bool? newValue = null;

        public bool Value
        {
            get { return newValue ?? value; }
            set { newValue = value; }
        }

        internal override ChangeItem CreateChange()
        {
            var pending = newValue;
            return pending.HasValue ? Change(pending.Value) : null;
        }

        internal override void Update(Item item)
        {
            base.Update(item);
            value = ((SwitchItem)item).value;
            if (PendingSent())
            {
                newValue = null;
            }
        }
    }

    /// <summary>
    /// Text item.
    /// </summary>
    [DataContract]
    public class TextItem : Item
    {
        [DataMember(Name = "value")]
        private string value = null;
        /// <summary>Value set by the client and not yet sent back by the server.</summary>
        private string newValue = null;

        public string Value
        {
            get { return newValue ?? value; }
            set { newValue = value; }
        }

        internal override ChangeItem CreateChange()
        {
            var pending = newValue;
            return pending != null ? Change(pending) : null;
        }

        internal override void Update(Item item)
        {
            base.Update(item);
            value = ((TextItem)item).value;
            if (PendingSent())
            {
                newValue = null;
            }
        }
    }

    /// <summary>
    /// Light item: a state (Idle, Ok, Busy, Alert) the client only reads.
    /// </summary>
    [DataContract]
    public class LightItem : Item
    {
        [DataMember(Name = "value")]
        private string value = null;

        public string Value => value;

        internal override ChangeItem CreateChange()
        {
            return null;
        }

        internal override void Update(Item item)
        {
            base.Update(item);
            value = ((LightItem)item).value;
        }
    }

    /// <summary>
    /// BLOB item: in the JSON protocol the value is the URL (path on the server) the BLOB is
    /// fetched from, with its format (file extension) and size.
    /// </summary>
    [DataContract]
    public class BLOBItem : Item
    {
        [DataMember(Name = "value")]
        private string value = null;
        [DataMember(Name = "format")]
        private string format = null;
        [DataMember(Name = "size")]
        private long size = 0;

        public string Value => value;
        public string Format => format;
        public long Size => size;

        internal override ChangeItem CreateChange()
        {
            return null;
        }

        internal override void Update(Item item)
        {
            base.Update(item);
            BLOBItem other = (BLOBItem)item;
            value = other.value;
            format = other.format;
            size = other.size;
        }
    }
}
