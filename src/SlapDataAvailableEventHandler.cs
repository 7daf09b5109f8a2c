using System.Linq;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// Event handler delegate to which the user needs to attach to, to get 
    /// notifications from VDM on slap/sample availability.
    /// </summary>
    public delegate void SlapDataAvailableEventHandler(object sender, SlapDataAvailableEventArgs e);
}
