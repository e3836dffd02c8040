/*
 * Models a BLOB property holding a list of BLOB items exposed read-only through Items, with no
 * setter or change-message builder of its own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SyvoMex.Common.Infrastructure.Interfaces;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    /// <summary>
    /// BLOB property data model class.
    /// </summary>
    [DataContract]
    public class BLOBProperty : Property
    {
        /// <summary>BLOB items.</summary>
        [DataMember(Name = "items")]
        private List<BLOBItem> items = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="loggingService">For logging.</param>
        public BLOBProperty(ILoggingService loggingService) : base(loggingService) { }

        /// <summary>
        /// Read-only list on items details.
        /// </summary>
        public override IReadOnlyList<Item> Items
        {
            // Copies items on every read; callers get a snapshot that later changes to the
            // property do not alter.
            get { return items.Cast<Item>().ToList().AsReadOnly(); }
        }

        public override string ToString()
        {
            return "BLOB " + base.ToString();
        }
    }
}
