/*
 * Delegate type for handlers told the new number of detected devices.
 */
namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    public delegate void DeviceCountChangedHandler(int deviceCount);
}
