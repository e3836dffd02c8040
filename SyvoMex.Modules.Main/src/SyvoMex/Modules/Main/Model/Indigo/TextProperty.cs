/*
 * Models a text property: SetSingleValue edits one named item and calls Change, and
 * BuildChangeMessage gathers the items' changes into a message under newTextVector for this device
 * and property name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    [DataContract]
    public class TextProperty : Property
    {
        /// <summary>Items.</summary>
        [DataMember(Name = "items")]
        private List<TextItem> items = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="loggingService">For logging.</param>
        public TextProperty(ILoggingService loggingService) : base(loggingService) { }

        /// <summary>
        /// Create a CHANGE message.
        /// </summary>
        internal override ChangeMessage BuildChangeMessage()
        {
            List<Item.ChangeItem> changes = new List<Item.ChangeItem>();
            foreach (TextItem item in items)
            {
                // A null result means that item adds no change; if all are null the method returns
                // null instead of an empty message.
                Item.ChangeItem change = item.CreateChange();
                if (change != null)
                {
                    changes.Add(change);
                }
            }

            if (changes.Count == 0)
            {
                return null;
            }
            else
            {
                ChangeMessage m = new ChangeMessage();
                m.newTextVector = new ChangeProperty();
                m.newTextVector.device = DeviceName;
                m.newTextVector.name = Name;
                m.newTextVector.items = changes;
                return m;
            }
        }

        /// <summary>
        /// Read-only list on items details.
        /// </summary>
        public override IReadOnlyList<Item> Items
        {
            // Returns a fresh read-only copy of items on each call, so later edits to the property
            // are not reflected in it.
            get { return items.Cast<Item>().ToList().AsReadOnly(); }
        }

        /// <summary>
        /// Set single value.
        /// </summary>
        public void SetSingleValue(string name, string value)
        {
            // Only the first item with that name is set; an unknown name leaves everything as is
            // and skips Change.
            TextItem i = items.FirstOrDefault(e => e.Name == name);
            if (i != null)
            {
                i.Value = value;
                Change();
            }
        }

        public override string ToString()
        {
            // The result starts with Text joined directly to the base text.
            return "Text" + base.ToString();
        }
    }
}
