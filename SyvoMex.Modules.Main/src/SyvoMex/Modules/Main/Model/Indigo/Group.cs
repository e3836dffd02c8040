/*
 * Holds the properties of one named group within a device and tells subscribers when a property is
 * added, updated in place or removed. Add relies on the list's Contains check and sets the
 * property's back-reference to the group. Update and Delete look up the stored property by name
 * and pass that stored instance, not the argument, to their handlers. Groups compare and hash by
 * name only.
 */
using System.Collections.Generic;
using System.Linq;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    public class Group : Indigo
    {
        /// <summary>The name.</summary>
        private string name = null;
        /// <summary>Containing properties.</summary>
        private List<Property> properties = new List<Property>();
        /// <summary>The parent device.</summary>
        private Device parentDevice = null;

        /// <summary>For property add event.</summary>
        private PropertyAddedHandler propertyAdded = null;
        /// <summary>For property update event.</summary>
        private PropertyUpdatedHandler propertyUpdated = null;
        /// <summary>For property remove event.</summary>
        private PropertyRemovedHandler propertyRemoved = null;

        /// <summary>
        /// Event of new property added.
        /// </summary>
        public event PropertyAddedHandler PropertyAdded
        {
            // The handler is kept in a private delegate field so the methods below can raise it
            // with ?.Invoke, which does nothing when no one has subscribed.
            add { propertyAdded += value; }
            remove { propertyAdded -= value; }
        }
        /// <summary>
        /// Event of exist properties updated.
        /// </summary>
        public event PropertyUpdatedHandler PropertyUpdated
        {
            add { propertyUpdated += value; }
            remove { propertyUpdated -= value; }
        }
        /// <summary>
        /// Event of exist properties removed.
        /// </summary>
        public event PropertyRemovedHandler PropertyRemoved
        {
            add { propertyRemoved += value; }
            remove { propertyRemoved -= value; }
        }

        /// <summary>
        /// Name.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Read-only list on properties details.
        /// </summary>
        public IReadOnlyList<Property> Properties
        {
            // A read-only wrapper over the live list, so it shows later adds and removals.
            get { return properties.AsReadOnly(); }
        }

        /// <summary>
        /// The parent device.
        /// </summary>
        public Device ParentDevice
        {
            get { return parentDevice; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parentDevice">The parent device.</param>
        /// <param name="loggingService">For logging.</param>
        public Group(string name, Device parentDevice, ILoggingService loggingService) : base(loggingService)
        {
            this.name = name;
            this.parentDevice = parentDevice;
        }

        /// <summary>
        /// Add new property.
        /// </summary>
        /// <param name="property">Added new property.</param>
        public void Add(Property property)
        {
            if (!properties.Contains(property))
            {
                // The back-reference is set before the event so handlers already see this group on
                // the property; a property already contained is neither re-linked nor announced
                // again.
                property.Group = this;
                properties.Add(property);
                propertyAdded?.Invoke(property);
            }
        }

        /// <summary>
        /// Update exist properties.
        /// </summary>
        /// <param name="property">Update exist property.</param>
        public void Update(Property property)
        {
            // Only the first property with the same name is updated; the stored instance takes the
            // new data through its own Update, so it keeps its identity, and an unknown name
            // raises no event.
            Property exist = properties.FirstOrDefault(e => e.Name == property.Name);
            if (exist != null)
            {
                exist.Update(property);
                propertyUpdated?.Invoke(exist);
            }
        }

        /// <summary>
        /// Delete exist properties.
        /// </summary>
        /// <param name="property">Delete exist property.</param>
        public void Delete(Property property)
        {
            // Removal is by name, not identity, so a different object with the same name removes
            // the stored one; the handler gets the removed stored instance.
            Property exist = properties.FirstOrDefault(e => e.Name == property.Name);
            if (exist != null)
            {
                properties.Remove(exist);
                propertyRemoved?.Invoke(exist);
            }
        }

        /// <summary>
        /// Two groups are equal when their names match, and the hash uses the same name so both
        /// agree in hash-based collections.
        /// </summary>
        public override bool Equals(object other) => other is Group && name.Equals(((Group)other).Name);
        public override int GetHashCode() => name.GetHashCode();
    }
}
