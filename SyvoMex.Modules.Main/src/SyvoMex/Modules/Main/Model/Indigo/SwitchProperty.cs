/*
 * Models a switch property whose items are on/off values governed by a rule read from the
 * serialized rule text. SetSingleValue sets a named item and calls Change, clearing every item
 * first unless the rule is AnyOfMany. BuildChangeMessage later collects the items'
 * changes into one message under newSwitchVector, addressed by device and property name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    /// <summary>
    /// Switch property data model class.
    /// </summary>
    [DataContract]
    public class SwitchProperty : Property
    {
        /// <summary>
        /// Property of rule.
        /// </summary>
        public enum Rules
        {
            AnyOfMany,
            OneOfMany,
            AtMostOne
        }

        /// <summary>Rule.</summary>
        [DataMember(Name = "rule")]
        private string rule = null;
        /// <summary>Switch items.</summary>
        [DataMember(Name = "items")]
        private List<SwitchItem> items = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="loggingService">For logging.</param>
        public SwitchProperty(ILoggingService loggingService) : base(loggingService) { }

        /// <summary>
        /// Create a CHANGE message.
        /// </summary>
        internal override ChangeMessage BuildChangeMessage()
        {
            List<Item.ChangeItem> changes = new List<Item.ChangeItem>();
            foreach (SwitchItem item in items)
            {
                // Items whose CreateChange returns null add nothing to the message.
                Item.ChangeItem change = item.CreateChange();
                if (change != null)
                {
                    changes.Add(change);
                }
            }

            // With no changed item the caller gets null rather than an empty message.
            if (changes.Count == 0)
            {
                return null;
            }
            else
            {
                ChangeMessage m = new ChangeMessage();
                m.newSwitchVector = new ChangeProperty();
                m.newSwitchVector.device = DeviceName;
                m.newSwitchVector.name = Name;
                m.newSwitchVector.items = changes;
                return m;
            }
        }

        /// <summary>
        /// Read-only list on items details.
        /// </summary>
        public override IReadOnlyList<Item> Items
        {
            // ToList makes a new copy on every call, so the returned list does not follow later
            // changes to items; it relies on items having been filled from the serialized items
            // member.
            get { return items.Cast<Item>().ToList().AsReadOnly(); }
        }

        public Rules Rule
        {
            get
            {
                // Any text other than OneOfMany or AtMostOne reads as AnyOfMany, including null or
                // an unknown rule.
                switch (rule)
                {
                    case "OneOfMany": return Rules.OneOfMany;
                    case "AtMostOne": return Rules.AtMostOne;
                    default: return Rules.AnyOfMany;
                }
            }
        }

        /// <summary>
        /// Set single value.
        /// </summary>
        public void SetSingleValue(string name, bool value)
        {
            // Every rule other than AnyOfMany (as Rule reads it) clears all items first; e.g. under
            // OneOfMany with A on, SetSingleValue("B", true) leaves A off and B on, while under
            // AnyOfMany A stays on.
            if (Rule != Rules.AnyOfMany)
            {
                foreach (SwitchItem item in items)
                {
                    item.Value = false;
                }
            }

            // Every item with a matching name gets the value; an unknown name changes nothing
            // beyond the clearing above.
            foreach (SwitchItem item in items)
            {
                if (item.Name == name)
                {
                    item.Value = value;
                }
            }

            // Reached even when no item matched, unlike the text and number setters.
            Change();
        }

        public override string ToString()
        {
            return "Switch " + base.ToString();
        }
    }
}
