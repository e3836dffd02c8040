/*
 * Holds two lists of integer key/value pairs, one for hot pixels and one for cold pixels, in a
 * class marked serializable; with the parameterless constructor both lists stay null until
 * assigned.
 */
namespace SyvoMex.Common.Infrastructure
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class BadPixelMap
    {
        private List<KeyValuePairSerializable<int, int>> hotPixel, coldPixel;

        public BadPixelMap()
        { }

        public BadPixelMap(List<KeyValuePairSerializable<int, int>> hotPixel, List<KeyValuePairSerializable<int, int>> coldPixel)
        {
            // The list references are stored as given, so later changes to those lists by the
            // caller show up in this map.
            this.hotPixel = hotPixel;
            this.coldPixel = coldPixel;
        }

        public List<KeyValuePairSerializable<int, int>> HotPixel
        {
            get => this.hotPixel;
            set => this.hotPixel = value;
        }

        public List<KeyValuePairSerializable<int, int>> ColdPixel
        {
            get => this.coldPixel;
            set => this.coldPixel = value;
        }
    }
};
