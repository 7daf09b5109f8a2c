/*
 * Delegate type for handlers that receive a device-arrival event request message.
 */
using Peltevel.Dormezo.OBBERIA.EC.Messages;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    public delegate void DeviceArrivalEventRequestHandler(DeviceManagerEventRequest deviceArrival);
}
