/*
 * Models a numeric property whose items hold double values; SetSingleValue edits one named item
 * and calls Change, and BuildChangeMessage later turns the items' changes into a message under
 * newNumberVector addressed by device and property name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    /// <summary>
    /// Number property data model class.
    /// </summary>
    [DataContract]
    public class NumberProperty : Property
    {
        /// <summary>Number property items.</summary>
        [DataMember(Name = "items")]
        private List<NumberItem> items = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="loggingService">For logging.</param>
        public NumberProperty(ILoggingService loggingService) : base(loggingService) { }

        /// <summary>
        /// Create a CHANGE message.
        /// </summary>
        internal override ChangeMessage BuildChangeMessage()
        {
            List<Item.ChangeItem> changes = new List<Item.ChangeItem>();
            foreach (NumberItem item in items)
            {
                // Null changes are skipped, so only items that report a change are sent.
                Item.ChangeItem change = item.CreateChange();
                if (change != null)
                {
                    changes.Add(change);
                }
            }

            // When no item reports a change, null is returned and no message object is built.
            if (changes.Count == 0)
            {
                return null;
            }
            else
            {
                ChangeMessage m = new ChangeMessage();
                m.newNumberVector = new ChangeProperty();
                m.newNumberVector.device = DeviceName;
                m.newNumberVector.name = Name;
                m.newNumberVector.items = changes;
                return m;
            }
        }

        /// <summary>
        /// Read-only list on items details.
        /// </summary>
        public override IReadOnlyList<Item> Items
        {
            // ToList copies the items, so each call returns a separate snapshot wrapped read-only.
            get { return items.Cast<Item>().ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Set single value.
        /// </summary>
        public void SetSingleValue(string name, double value)
        {
            // Matches by name and sets only the first hit; for a name not in items neither the
            // value nor Change is touched, e.g. SetSingleValue("missing", 1.5) does nothing.
            NumberItem i = items.FirstOrDefault(e => e.Name == name);
            if (i != null)
            {
                i.Value = value;
                Change();
            }
        }

        public override string ToString()
        {
            return "Number" + base.ToString();
        }
    }
}
