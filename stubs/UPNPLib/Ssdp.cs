// Replaces the Windows UPnP control-point API (UPNPLib): SSDP search and device descriptions.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace UPNPLib
{
    /// <summary>
    /// Discovers UPnP devices for the finder. Search sends one M-SEARCH to the endpoint from
    /// Endpoint. It collects answers until the 1200 ms window ends or a receive times out, and
    /// fetches each new LOCATION once over HTTP. It keeps the root and embedded devices from
    /// LoadDescription whose type or UDN equals the target. UPnPDevice reads its fields from the
    /// description element on each access, giving an empty string where an element is missing. It
    /// resolves service URLs against URLBase when present, else against the location.
    /// </summary>
    internal static class Ssdp
    {
        public const string NS_DEVICE = "urn:schemas-upnp-org:device-1-0";
        private const int WINDOW_MS = 1200;

        /// <summary>
        /// host:port from UPNP_SSDP_ENDPOINT, else the standard SSDP address.
        /// </summary>
        public static IPEndPoint Endpoint()
        {
            string setting = Environment.GetEnvironmentVariable("UPNP_SSDP_ENDPOINT");
            if (string.IsNullOrEmpty(setting))
                setting = "239.255.255.250:1900";
            int colon = setting.LastIndexOf(':');
            return new IPEndPoint(IPAddress.Parse(setting.Substring(0, colon)), int.Parse(setting.Substring(colon + 1)));
        }

        /// <summary>
        /// Sends one M-SEARCH for _target (a type or a UDN), reads the answers for the search window
        /// and loads each description. Gives the devices, root or embedded, whose type or UDN is
        /// _target, one per UDN. With _first it returns at the first such device.
        /// </summary>
        public static List<UPnPDevice> Search(string _target, bool _first)
        {
            List<UPnPDevice> result = new List<UPnPDevice>();
            HashSet<string> locations = new HashSet<string>();
            IPEndPoint endpoint = Endpoint();
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                string request = "M-SEARCH * HTTP/1.1\r\nHOST: " + endpoint + "\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + _target + "\r\n\r\n";
                byte[] data = Encoding.ASCII.GetBytes(request);
                udp.Send(data, data.Length, endpoint);
                DateTime end = DateTime.UtcNow.AddMilliseconds(WINDOW_MS);
                while (DateTime.UtcNow < end)
                {
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                    IPEndPoint from = null;
                    byte[] answer;
                    try
                    {
                        answer = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    string location = Header(Encoding.ASCII.GetString(answer), "LOCATION");
                    if (location == null || !locations.Add(location))
                        continue;
                    try
                    {
                        foreach (UPnPDevice device in LoadDescription(location))
                        {
                            if ((device.Type == _target || device.UniqueDeviceName == _target)
                                && !result.Exists(d => d.UniqueDeviceName == device.UniqueDeviceName))
                                result.Add(device);
                        }
                    }
                    catch (Exception)
                    {
                        // a device whose description cannot be loaded is left out
                    }
                    if (_first && result.Count > 0)
                        break;
                }
            }
            return result;
        }

        private static string Header(string _message, string _name)
        {
            foreach (string line in _message.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(_name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        /// <summary>
        /// The root device of the description at _location and all devices embedded in it.
        /// </summary>
        private static List<UPnPDevice> LoadDescription(string _location)
        {
            XmlDocument doc = new XmlDocument();
            using (WebClient client = new WebClient())
                doc.LoadXml(client.DownloadString(_location));
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("d", NS_DEVICE);
            Uri baseUri = new Uri(_location);
            XmlNode urlBase = doc.SelectSingleNode("/d:root/d:URLBase", ns);
            if (urlBase != null && urlBase.InnerText.Trim() != "")
                baseUri = new Uri(urlBase.InnerText.Trim());
            List<UPnPDevice> devices = new List<UPnPDevice>();
            foreach (XmlElement element in doc.SelectNodes("/d:root/d:device | /d:root/d:device//d:deviceList/d:device", ns))
                devices.Add(new UPnPDevice(element, ns, baseUri, _location));
            return devices;
        }
    }

    internal class UPnPDevice : IUPnPDevice, IUPnPDeviceDocumentAccess
    {
        private XmlElement myElement;
        private XmlNamespaceManager myNs;
        private string myLocation;
        private List<UPnPService> myServices = new List<UPnPService>();

        public UPnPDevice(XmlElement _element, XmlNamespaceManager _ns, Uri _base, string _location)
        {
            myElement = _element;
            myNs = _ns;
            myLocation = _location;
            foreach (XmlElement service in _element.SelectNodes("d:serviceList/d:service", _ns))
                myServices.Add(new UPnPService(Text(service, "serviceType"),
                    new Uri(_base, Text(service, "controlURL")), new Uri(_base, Text(service, "SCPDURL"))));
        }

        private string Text(XmlElement _element, string _name)
        {
            XmlNode node = _element.SelectSingleNode("d:" + _name, myNs);
            return (node == null) ? "" : node.InnerText.Trim();
        }

        public string Type { get { return Text(myElement, "deviceType"); } }
        public string FriendlyName { get { return Text(myElement, "friendlyName"); } }
        public string UniqueDeviceName { get { return Text(myElement, "UDN"); } }
        public string ModelName { get { return Text(myElement, "modelName"); } }
        public string ModelNumber { get { return Text(myElement, "modelNumber"); } }
        public string ManufacturerName { get { return Text(myElement, "manufacturer"); } }
        public string SerialNumber { get { return Text(myElement, "serialNumber"); } }
        public string Description { get { return Text(myElement, "modelDescription"); } }
        public string PresentationURL { get { return Text(myElement, "presentationURL"); } }
        public IUPnPServices Services { get { return new Collection(myServices); } }

        public string GetDocumentURL()
        {
            return myLocation;
        }
    }
}
