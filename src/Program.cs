using System;
using System.Threading;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
    /// <summary>
    /// Starts the VDM and shuts it down when Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            VDMManager manager = new VDMManager();
            ThreadPool.QueueUserWorkItem(manager.Start);
            Console.ReadLine();
            manager.Shutdown();
            manager.Dispose();
        }
    }
}
