/*
 * One INDIGO property (a named vector of items of one kind on a device), as the server defines it
 * in a def...Vector message and changes it in set...Vector messages. The JSON members it shares
 * with all kinds are read here; each kind reads its own items. Change sends the kind's CHANGE
 * message (new...Vector) to the server through the group, device and server it belongs to.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    /// <summary>
    /// Property data model base class.
    /// </summary>
    [DataContract]
    public abstract class Property : Indigo
    {
        /// <summary>The name.</summary>
        [DataMember(Name = "name")]
        private string name = null;
        /// <summary>The name of the device.</summary>
        [DataMember(Name = "device")]
        private string deviceName = null;
        /// <summary>The name of the group.</summary>
        [DataMember(Name = "group")]
        private string groupName = null;
        /// <summary>The label.</summary>
        [DataMember(Name = "label")]
        private string label = null;
        /// <summary>The state: Idle, Ok, Busy or Alert.</summary>
        [DataMember(Name = "state")]
        private string state = null;
        /// <summary>The permission: ro, wo or rw.</summary>
        [DataMember(Name = "perm")]
        private string perm = null;
        /// <summary>The message sent with the last change.</summary>
        [DataMember(Name = "message")]
        private string message = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="loggingService">For logging.</param>
        protected Property(ILoggingService loggingService) : base(loggingService) { }

        public string Name => name;
        public string DeviceName => deviceName;
        public string GroupName => groupName;
        public string Label => label;
        public string State => state;
        public string Perm => perm;
        public string Message => message;

        /// <summary>
        /// The containing group (set when the group adds the property).
        /// </summary>
        public Group Group { get; set; }

        /// <summary>
        /// Read-only list on items details.
        /// </summary>
        public abstract IReadOnlyList<Item> Items { get; }

        /// <summary>
        /// Takes the state and the item values of a set...Vector message for the same property;
        /// members the message leaves out keep their values.
        /// </summary>
        /// <param name="property">The property as read from the message.</param>
        public void Update(Property property)
        {
            state = property.state ?? state;
            message = property.message;
            label = property.label ?? label;
            perm = property.perm ?? perm;
            IReadOnlyList<Item> own = Items;
            foreach (Item item in property.Items)
            {
                own.FirstOrDefault(e => e.Name == item.Name)?.Update(item);
            }
        }

        /// <summary>
        /// Create a CHANGE message; null when the kind builds none or no item changed.
        /// </summary>
        internal virtual ChangeMessage BuildChangeMessage()
        {
            return null;
        }

        /// <summary>
        /// Sends the changed items to the server.
        /// </summary>
        protected void Change()
        {
            ChangeMessage m = BuildChangeMessage();
            if (m != null)
            {
                Group.ParentDevice.ParentServer.Send(m);
            }
        }

        public override string ToString()
        {
            return " property " + deviceName + "." + name + " (" + state + ")";
        }
    }
}
