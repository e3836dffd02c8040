/*
 * One device of an INDIGO server: sorts the properties the server defines, changes and deletes
 * into groups by their group name, and tells subscribers about new and removed groups and about
 * every added, updated and removed property.
 */
using System.Collections.Generic;
using System.Linq;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    public class Device : Indigo
    {
        /// <summary>The name.</summary>
        private readonly string name;
        /// <summary>The server the device is on.</summary>
        private readonly Server parentServer;
        /// <summary>Containing groups.</summary>
        private readonly List<Group> groups = new List<Group>();

        public event GroupAddedHandler GroupAdded;
        public event GroupRemovedHandler GroupRemoved;
        public event PropertyAddedHandler PropertyAdded;
        public event PropertyUpdatedHandler PropertyUpdated;
        public event PropertyRemovedHandler PropertyRemoved;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="parentServer">The server the device is on.</param>
        /// <param name="loggingService">For logging.</param>
        public Device(string name, Server parentServer, ILoggingService loggingService) : base(loggingService)
        {
            this.name = name;
            this.parentServer = parentServer;
        }

        public string Name => name;

        public Server ParentServer => parentServer;

        public IReadOnlyList<Group> Groups
        {
            get { lock (groups) return groups.ToList().AsReadOnly(); }
        }

        /// <summary>
        /// All properties of all groups.
        /// </summary>
        public IReadOnlyList<Property> Properties
        {
            get { lock (groups) return groups.SelectMany(g => g.Properties).ToList().AsReadOnly(); }
        }

        /// <summary>
        /// The property of that name, or null.
        /// </summary>
        public Property GetProperty(string propertyName)
        {
            lock (groups) return groups.SelectMany(g => g.Properties).FirstOrDefault(p => p.Name == propertyName);
        }

        public T GetProperty<T>(string propertyName) where T : Property
        {
            return GetProperty(propertyName) as T;
        }

        /// <summary>
        /// A property defined by the server: added to its group, which is created on first use.
        /// A property defined again replaces the values of the one already known.
        /// </summary>
        internal void Define(Property property)
        {
            lock (groups)
            {
                if (GetProperty(property.Name) != null)
                {
                    Change(property);
                    return;
                }
                Group group = groups.FirstOrDefault(g => g.Name == property.GroupName);
                if (group == null)
                {
                    group = new Group(property.GroupName, this, loggingService);
                    group.PropertyAdded += p => PropertyAdded?.Invoke(p);
                    group.PropertyUpdated += p => PropertyUpdated?.Invoke(p);
                    group.PropertyRemoved += p => PropertyRemoved?.Invoke(p);
                    groups.Add(group);
                    GroupAdded?.Invoke(group);
                }
                group.Add(property);
            }
        }

        /// <summary>
        /// New values of a known property; values of an unknown property are ignored.
        /// </summary>
        internal void Change(Property property)
        {
            lock (groups)
            {
                GetProperty(property.Name)?.Group.Update(property);
            }
        }

        /// <summary>
        /// A property deleted by the server; a group left empty is removed.
        /// </summary>
        internal void Delete(string propertyName)
        {
            lock (groups)
            {
                Property exist = GetProperty(propertyName);
                if (exist == null)
                {
                    return;
                }
                Group group = exist.Group;
                group.Delete(exist);
                if (group.Properties.Count == 0)
                {
                    groups.Remove(group);
                    GroupRemoved?.Invoke(group);
                }
            }
        }

        public override string ToString()
        {
            return name;
        }
    }
}
