// Replaces the Windows UPnP control-point API (UPNPLib), which exists only on Windows: the members
// the plug-in calls, doing the real protocol work. Discovery sends an SSDP M-SEARCH by unicast UDP
// to the endpoint in UPNP_SSDP_ENDPOINT (host:port; the standard 239.255.255.250:1900 when unset)
// and reads the answers; device and service descriptions are loaded over HTTP; actions are SOAP
// calls whose argument names come from the service's SCPD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UPNPLib
{
    public interface IUPnPDeviceFinderCallback
    {
        int DeviceAdded(int lFindData, IUPnPDevice pDevice);
        int DeviceRemoved(int lFindData, string bstrUDN);
        int SearchComplete(int lFindData);
    }

    public interface IUPnPDevices : IEnumerable
    {
    }

    public interface IUPnPServices : IEnumerable
    {
    }

    public interface IUPnPDevice
    {
        string FriendlyName { get; }
        string UniqueDeviceName { get; }
        string ModelName { get; }
        string ModelNumber { get; }
        string ManufacturerName { get; }
        string SerialNumber { get; }
        string Description { get; }
        string PresentationURL { get; }
        IUPnPServices Services { get; }
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    public interface IUPnPService
    {
        string ServiceTypeIdentifier { get; }
        void InvokeAction(string bstrActionName, object vInActionArgs, ref object pvOutActionArgs);
        object QueryStateVariable(string bstrVariableName);
    }

    /// <summary>
    /// Finds devices by type or UDN, blocking or on a background thread.
    /// </summary>
    public class UPnPDeviceFinder
    {
        private class AsyncFind
        {
            public string Type;
            public IUPnPDeviceFinderCallback Callback;
            public volatile bool Cancelled;
        }

        private static int lastHandle = 0;
        private Dictionary<int, AsyncFind> myFinds = new Dictionary<int, AsyncFind>();

        /// <summary>
        /// Blocks for the search window and gives the devices of that type, one per UDN.
        /// </summary>
        public IUPnPDevices FindByType(string bstrTypeURI, int dwFlags)
        {
            return new Collection(Ssdp.Search(bstrTypeURI, false));
        }

        /// <summary>
        /// The device with that UDN, or null when nobody answers.
        /// </summary>
        public IUPnPDevice FindByUDN(string bstrUDN)
        {
            List<UPnPDevice> found = Ssdp.Search(bstrUDN, true);
            return (found.Count > 0) ? found[0] : null;
        }

        public int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback)
        {
            int handle = Interlocked.Increment(ref lastHandle);
            lock (myFinds)
                myFinds[handle] = new AsyncFind { Type = bstrTypeURI, Callback = (IUPnPDeviceFinderCallback)punkDeviceFinderCallback };
            return handle;
        }

        /// <summary>
        /// Searches on a background thread, reports each device, then the end of the search.
        /// </summary>
        public void StartAsyncFind(int lFindData)
        {
            AsyncFind find;
            lock (myFinds)
                find = myFinds[lFindData];
            Thread thread = new Thread(() =>
            {
                foreach (UPnPDevice device in Ssdp.Search(find.Type, false))
                {
                    if (find.Cancelled) return;
                    find.Callback.DeviceAdded(lFindData, device);
                }
                if (!find.Cancelled)
                    find.Callback.SearchComplete(lFindData);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void CancelAsyncFind(int lFindData)
        {
            lock (myFinds)
            {
                AsyncFind find;
                if (myFinds.TryGetValue(lFindData, out find))
                {
                    find.Cancelled = true;
                    myFinds.Remove(lFindData);
                }
            }
        }
    }

    /// <summary>
    /// The devices a search found, or the services of a device.
    /// </summary>
    internal class Collection : IUPnPDevices, IUPnPServices
    {
        private IEnumerable myItems;

        public Collection(IEnumerable _items)
        {
            myItems = _items;
        }

        public IEnumerator GetEnumerator()
        {
            return myItems.GetEnumerator();
        }
    }
}
