// Stand-in UPnP MediaServer and MediaRenderer for the plug-in's tests and tries (not a real DLNA
// device). Everything binds 127.0.0.1: SSDP answers unicast M-SEARCH only (it sends no NOTIFY and
// nothing to a multicast address); HTTP serves the descriptions, SCPDs, SOAP control, the media
// files and the folder playlists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace UPnPDevice
{
    /// <summary>
    /// Start picks a free loopback port by briefly opening a TcpListener, builds the media library
    /// and renderer on that base URL, then runs the HTTP and SSDP loops on background threads. Stop
    /// closes both listeners, which makes each blocking receive throw so its loop returns. Serve
    /// routes by path to the generated descriptions, to the SCPDs built from the Services table, to
    /// SOAP control, and to media files and playlists. Control uses the same table to name the out
    /// arguments of each answer.
    /// </summary>
    public class DeviceHost
    {
        public const string SERVER_TYPE = "urn:schemas-upnp-org:device:MediaServer:1";
        public const string RENDERER_TYPE = "urn:schemas-upnp-org:device:MediaRenderer:1";
        private const string NS_CONTROL = "urn:schemas-upnp-org:control-1-0";

        // service name -> actions as "Name:in,in>out,out"
        private static readonly Dictionary<string, string[]> Services = new Dictionary<string, string[]>
        {
            { "ContentDirectory", new[] {
                "Browse:ObjectID,BrowseFlag,Filter,StartingIndex,RequestedCount,SortCriteria>Result,NumberReturned,TotalMatches,UpdateID",
                "Search:ContainerID,SearchCriteria,Filter,StartingIndex,RequestedCount,SortCriteria>Result,NumberReturned,TotalMatches,UpdateID" } },
            { "ConnectionManager", new string[0] },
            { "AVTransport", new[] {
                "SetAVTransportURI:InstanceID,CurrentURI,CurrentURIMetaData>", "Play:InstanceID,Speed>", "Pause:InstanceID>",
                "Stop:InstanceID>", "Next:InstanceID>", "Previous:InstanceID>", "Seek:InstanceID,Unit,Target>",
                "SetPlayMode:InstanceID,NewPlayMode>",
                "GetPositionInfo:InstanceID>Track,TrackDuration,TrackMetaData,TrackURI,RelTime,AbsTime,RelCount,AbsCount",
                "GetTransportInfo:InstanceID>CurrentTransportState,CurrentTransportStatus,CurrentSpeed",
                "GetMediaInfo:InstanceID>NrTracks,MediaDuration,CurrentURI,CurrentURIMetaData,NextURI,NextURIMetaData,PlayMedium,RecordMedium,WriteStatus" } },
            { "RenderingControl", new[] {
                "GetVolume:InstanceID,Channel>CurrentVolume", "SetVolume:InstanceID,Channel,DesiredVolume>",
                "GetMute:InstanceID,Channel>CurrentMute", "SetMute:InstanceID,Channel,DesiredMute>" } }
        };

        private string myFolder;
        private UdpClient mySsdp;
        private HttpListener myHttp;
        private MediaLibrary myLibrary;
        private Renderer myRenderer;

        public string ServerUDN;
        public string RendererUDN;
        public string BaseURL;
        public int SsdpPort;

        public DeviceHost(string _folder, int _ssdpPort)
        {
            myFolder = Path.GetFullPath(_folder);
            SsdpPort = _ssdpPort;
            ServerUDN = Udn("MediaServer");
            RendererUDN = Udn("MediaRenderer");
        }

        /// <summary>The same folder gives the same UDNs at every start.</summary>
        private string Udn(string _kind)
        {
            using (MD5 md5 = MD5.Create())
                return "uuid:" + new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(myFolder + "|" + _kind)));
        }

        public string ServerDescriptionURL { get { return BaseURL + "server.xml"; } }
        public string RendererDescriptionURL { get { return BaseURL + "renderer.xml"; } }

        public void Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseURL = "http://127.0.0.1:" + httpPort + "/";
            myLibrary = new MediaLibrary(myFolder, BaseURL);
            myRenderer = new Renderer(myLibrary);

            myHttp = new HttpListener();
            myHttp.Prefixes.Add(BaseURL);
            myHttp.Start();
            mySsdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, SsdpPort));
            SsdpPort = ((IPEndPoint)mySsdp.Client.LocalEndPoint).Port;
            Background(HttpLoop);
            Background(SsdpLoop);
        }

        public void Stop()
        {
            myHttp.Close();
            mySsdp.Close();
        }

        private static void Background(ThreadStart _loop)
        {
            new Thread(_loop) { IsBackground = true }.Start();
        }

        private void SsdpLoop()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] data;
                try
                {
                    data = mySsdp.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }
                string request = Encoding.ASCII.GetString(data);
                if (!request.StartsWith("M-SEARCH"))
                    continue;
                string st = request.Split('\n').Where(l => l.ToUpperInvariant().StartsWith("ST:")).Select(l => l.Substring(3).Trim()).FirstOrDefault();
                foreach (string[] device in new[] { new[] { ServerUDN, SERVER_TYPE, ServerDescriptionURL }, new[] { RendererUDN, RENDERER_TYPE, RendererDescriptionURL } })
                {
                    // A device following the UPnP device architecture answers ssdp:all with a
                    // separate response for each of its search targets, after a random delay of up
                    // to MX seconds. This one sends a single response per device at once and
                    // echoes the request's ST. For ssdp:all that yields a USN ending in
                    // ::ssdp:all, which is not one of the USN forms the architecture defines.
                    if (st == "ssdp:all" || st == "upnp:rootdevice" || st == device[0] || st == device[1])
                    {
                        string usn = (st == device[0]) ? device[0] : device[0] + "::" + st;
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: " + device[2]
                            + "\r\nSERVER: Mono/6 UPnP/1.0 UPnPDevice/1.0\r\nST: " + st + "\r\nUSN: " + usn + "\r\n\r\n");
                        try
                        {
                            mySsdp.Send(answer, answer.Length, from);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        private void HttpLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = myHttp.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext _context)
        {
            string path = _context.Request.Url.AbsolutePath.Trim('/');
            HttpListenerResponse response = _context.Response;
            try
            {
                string[] parts = path.Split('/');
                if (path == "server.xml")
                    Send(response, 200, "text/xml", Description(ServerUDN, SERVER_TYPE, "UPnPDevice media server", "ContentDirectory", "ConnectionManager"));
                else if (path == "renderer.xml")
                    Send(response, 200, "text/xml", Description(RendererUDN, RENDERER_TYPE, "UPnPDevice media renderer", "AVTransport", "RenderingControl", "ConnectionManager"));
                else if (parts.Length == 2 && parts[0] == "scpd" && Services.ContainsKey(parts[1]))
                    Send(response, 200, "text/xml", Scpd(parts[1]));
                else if (parts.Length == 3 && parts[0] == "control" && _context.Request.HttpMethod == "POST")
                    Control(_context, parts[1], parts[2]);
                else if (parts.Length == 2 && parts[0] == "media")
                {
                    MediaNode node = myLibrary.Get(parts[1]);
                    byte[] data = File.ReadAllBytes(node.Path);
                    response.ContentType = node.Mime;
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                    response.Close();
                }
                else if (parts.Length == 2 && parts[0] == "playlist" && parts[1].EndsWith(".m3u"))
                    Send(response, 200, "audio/x-mpegurl", myLibrary.Playlist(myLibrary.Get(parts[1].Substring(0, parts[1].Length - 4))));
                else
                    Send(response, 404, "text/plain", "not found");
            }
            catch (UPnPFault)
            {
                Send(response, 404, "text/plain", "not found");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("UPnPDevice " + path + ": " + e.Message);
                try { Send(response, 500, "text/plain", e.Message); } catch (Exception) { }
            }
        }

        private static void Send(HttpListenerResponse _response, int _status, string _type, string _text)
        {
            byte[] data = Encoding.UTF8.GetBytes(_text);
            _response.StatusCode = _status;
            _response.ContentType = _type + "; charset=\"utf-8\"";
            _response.ContentLength64 = data.Length;
            _response.OutputStream.Write(data, 0, data.Length);
            _response.Close();
        }

        private string Description(string _udn, string _type, string _name, params string[] _services)
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><device>");
            xml.Append("<deviceType>" + _type + "</deviceType><friendlyName>" + SecurityElement.Escape(_name) + "</friendlyName>");
            xml.Append("<manufacturer>hs_client_quad_upnp tests</manufacturer><modelDescription>Stand-in device on " + SecurityElement.Escape(myFolder)
                + "</modelDescription><modelName>UPnPDevice</modelName><modelNumber>1</modelNumber><serialNumber>" + _udn.Substring(5, 8)
                + "</serialNumber><UDN>" + _udn + "</UDN><presentationURL>" + BaseURL + "</presentationURL><serviceList>");
            string kind = (_type == SERVER_TYPE) ? "server" : "renderer";
            foreach (string service in _services)
                xml.Append("<service><serviceType>urn:schemas-upnp-org:service:" + service + ":1</serviceType><serviceId>urn:upnp-org:serviceId:" + service
                    + "</serviceId><SCPDURL>/scpd/" + service + "</SCPDURL><controlURL>/control/" + kind + "/" + service
                    + "</controlURL><eventSubURL>/event/" + kind + "/" + service + "</eventSubURL></service>");
            xml.Append("</serviceList></device></root>");
            return xml.ToString();
        }

        private static string Scpd(string _service)
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><actionList>");
            List<string> variables = new List<string>();
            foreach (string action in Services[_service])
            {
                string[] nameArgs = action.Split(':');
                string[] inOut = nameArgs[1].Split('>');
                xml.Append("<action><name>" + nameArgs[0] + "</name><argumentList>");
                for (int dir = 0; dir < 2; dir++)
                    foreach (string arg in inOut[dir].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        xml.Append("<argument><name>" + arg + "</name><direction>" + (dir == 0 ? "in" : "out")
                            + "</direction><relatedStateVariable>A_ARG_TYPE_" + arg + "</relatedStateVariable></argument>");
                        if (!variables.Contains(arg)) variables.Add(arg);
                    }
                xml.Append("</argumentList></action>");
            }
            xml.Append("</actionList><serviceStateTable>");
            foreach (string variable in variables)
                xml.Append("<stateVariable sendEvents=\"no\"><name>A_ARG_TYPE_" + variable + "</name><dataType>string</dataType></stateVariable>");
            xml.Append("</serviceStateTable></scpd>");
            return xml.ToString();
        }

        /// <summary>One SOAP action; a UPnP fault is answered with HTTP 500 and the UPnPError.</summary>
        private void Control(HttpListenerContext _context, string _kind, string _service)
        {
            XmlDocument request = new XmlDocument();
            using (StreamReader reader = new StreamReader(_context.Request.InputStream))
                request.LoadXml(reader.ReadToEnd());
            XmlElement call = request.SelectSingleNode("//*[local-name()='Body']/*") as XmlElement;
            Dictionary<string, string> args = new Dictionary<string, string>();
            foreach (XmlNode node in call.ChildNodes)
                if (node is XmlElement) args[node.LocalName] = node.InnerText;
            string serviceType = "urn:schemas-upnp-org:service:" + _service + ":1";
            string body;
            try
            {
                if (call.LocalName == "QueryStateVariable" && call.NamespaceURI == NS_CONTROL)
                {
                    // Only AVTransport on the renderer answers QueryStateVariable; any other
                    // service gets UPnP fault 404.
                    if (_kind != "renderer" || _service != "AVTransport") throw new UPnPFault(404, "Invalid Var");
                    body = "<u:QueryStateVariableResponse xmlns:u=\"" + NS_CONTROL + "\"><return>"
                        + SecurityElement.Escape(myRenderer.QueryStateVariable(args.ContainsKey("varName") ? args["varName"] : "")) + "</return></u:QueryStateVariableResponse>";
                }
                else
                {
                    string definition = Services[_service].FirstOrDefault(a => a.StartsWith(call.LocalName + ":"));
                    if (definition == null) throw new UPnPFault(401, "Invalid Action");
                    string[] values = Dispatch(_kind, call.LocalName, args);
                    string[] outNames = definition.Split('>')[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    StringBuilder result = new StringBuilder("<u:" + call.LocalName + "Response xmlns:u=\"" + serviceType + "\">");
                    for (int i = 0; i < outNames.Length; i++)
                        result.Append("<" + outNames[i] + ">" + SecurityElement.Escape(values[i]) + "</" + outNames[i] + ">");
                    body = result.Append("</u:" + call.LocalName + "Response>").ToString();
                }
                Send(_context.Response, 200, "text/xml", Envelope(body));
            }
            catch (UPnPFault fault)
            {
                Send(_context.Response, 500, "text/xml", Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\""
                    + NS_CONTROL + "\"><errorCode>" + fault.Code + "</errorCode><errorDescription>" + SecurityElement.Escape(fault.Message)
                    + "</errorDescription></UPnPError></detail></s:Fault>"));
            }
        }

        private string[] Dispatch(string _kind, string _action, Dictionary<string, string> _args)
        {
            if (_kind == "renderer")
                return myRenderer.Invoke(_action, _args);
            Func<string, int> number = name =>
            {
                int value;
                if (!_args.ContainsKey(name) || !int.TryParse(_args[name], out value)) throw new UPnPFault(402, "Invalid Args");
                return value;
            };
            Func<string, string> text = name =>
            {
                if (!_args.ContainsKey(name)) throw new UPnPFault(402, "Invalid Args");
                return _args[name];
            };
            if (_action == "Browse")
                return myLibrary.Browse(text("ObjectID"), text("BrowseFlag"), number("StartingIndex"), number("RequestedCount"));
            return myLibrary.Search(text("ContainerID"), text("SearchCriteria"), number("StartingIndex"), number("RequestedCount"));
        }

        private static string Envelope(string _body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>"
                + _body + "</s:Body></s:Envelope>";
        }
    }
}
