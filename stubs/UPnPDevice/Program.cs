// Stand-in UPnP MediaServer and MediaRenderer for the plug-in's tests and tries (not a real DLNA
// device). Start: mono UPnPDevice.exe MEDIA_FOLDER SSDP_PORT; runs until stopped.
using System;
using System.Threading;

namespace UPnPDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: UPnPDevice.exe MEDIA_FOLDER SSDP_PORT");
                return 2;
            }
            DeviceHost host = new DeviceHost(args[0], int.Parse(args[1]));
            host.Start();
            Console.WriteLine("SSDP          127.0.0.1:" + host.SsdpPort);
            Console.WriteLine("MediaServer   " + host.ServerUDN + "  " + host.ServerDescriptionURL);
            Console.WriteLine("MediaRenderer " + host.RendererUDN + "  " + host.RendererDescriptionURL);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
