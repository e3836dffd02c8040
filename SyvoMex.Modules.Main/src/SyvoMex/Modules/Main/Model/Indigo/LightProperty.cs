/*
 * Models a light property as a list of light items read only through Items; it has no setter and
 * builds no change message of its own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    /// <summary>
    /// Light property data model class.
    /// </summary>
    [DataContract]
    public class LightProperty : Property
    {
        /// <summary>Light items.</summary>
        [DataMember(Name = "items")]
        private List<LightItem> items = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="loggingService">For logging.</param>
        public LightProperty(ILoggingService loggingService) : base(loggingService) { }

        /// <summary>
        /// Read-only list on items details.
        /// </summary>
        public override IReadOnlyList<Item> Items
        {
            // Each read copies items into a new read-only list, so it is a snapshot rather than a
            // live view.
            get { return items.Cast<Item>().ToList().AsReadOnly(); }
        }

        public override string ToString()
        {
            return "Light" + base.ToString();
        }
    }
}
