/*
 * A client CHANGE message of the INDIGO JSON protocol: one of newNumberVector, newSwitchVector or
 * newTextVector, each naming the device, the property and the changed items. Unset members are
 * left out when the message is written.
 */
using System.Collections.Generic;
namespace SyvoMex.Modules.Main.Model.Indigo
{
    public class ChangeMessage
    {
        public ChangeProperty newNumberVector;
        public ChangeProperty newSwitchVector;
        public ChangeProperty newTextVector;
    }

    public class ChangeProperty
    {
        public string device;
        public string name;
        public List<Item.ChangeItem> items;
    }
}
