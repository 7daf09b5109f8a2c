using System;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// Delegate to which the user needs to attach to, for getting notification
    /// </summary>
    public delegate void NoArgDelegate();
}
