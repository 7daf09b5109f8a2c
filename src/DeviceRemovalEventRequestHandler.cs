/*
 * Delegate type for handlers that receive a device-removal event request message.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    public delegate void DeviceRemovalEventRequestHandler(DeviceManagerEventRequest deviceRemoval);
}
