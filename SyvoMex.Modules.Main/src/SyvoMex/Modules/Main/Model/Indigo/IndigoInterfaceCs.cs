/*
 * Declares the callback signatures for device, group, property and server notifications; each
 * receives the single affected object and returns nothing.
 */
namespace SyvoMex.Modules.Main.Model.Indigo {
    public delegate void DeviceAddedHandler(Device device);
    public delegate void DeviceRemovedHandler(Device device);

    public delegate void GroupAddedHandler(Group group);
    public delegate void GroupRemovedHandler(Group group);

    public delegate void PropertyAddedHandler(Property property);
    public delegate void PropertyRemovedHandler(Property property);
    public delegate void PropertyUpdatedHandler(Property property);

    public delegate void ServerAddedHandler(Server server);
    public delegate void ServerConnectedHandler(Server server);
    public delegate void ServerDisconnectedHandler(Server server);
    public delegate void ServerRemovedHandler(Server server);

}
