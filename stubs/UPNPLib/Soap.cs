// Replaces the Windows UPnP control-point API (UPNPLib): a service's SOAP actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace UPNPLib
{
    /// <summary>
    /// A failed action: the UPnP error code and description from the SOAP fault, or the HTTP
    /// status when there is none.
    /// </summary>
    public class UPnPException : Exception
    {
        public int ErrorCode;

        public UPnPException(int _code, string _description)
            : base("UPnP error " + _code.ToString() + ": " + _description)
        {
            ErrorCode = _code;
        }
    }

    internal class UPnPService : IUPnPService
    {
        private const string NS_SERVICE = "urn:schemas-upnp-org:service-1-0";
        private const string NS_CONTROL = "urn:schemas-upnp-org:control-1-0";

        private string myType;
        private Uri myControlURL;
        private Uri mySCPDURL;
        // action name -> in argument names and out argument names, in SCPD order
        private Dictionary<string, List<string>[]> myActions;

        public UPnPService(string _type, Uri _control, Uri _scpd)
        {
            myType = _type;
            myControlURL = _control;
            mySCPDURL = _scpd;
        }

        public string ServiceTypeIdentifier
        {
            get { return myType; }
        }

        /// <summary>
        /// Posts the action with the values of vInActionArgs (an object[]) under the SCPD's in
        /// argument names; sets pvOutActionArgs to the out values in SCPD order.
        /// </summary>
        public void InvokeAction(string bstrActionName, object vInActionArgs, ref object pvOutActionArgs)
        {
            // This stub's InvokeAction returns nothing, whereas the Windows UPnP API's
            // InvokeAction also returns the action's return value.
            List<string>[] arguments = Action(bstrActionName);
            object[] values = (object[])vInActionArgs ?? new object[0];
            if (values.Length != arguments[0].Count)
                throw new ArgumentException(bstrActionName + " takes " + arguments[0].Count.ToString() + " arguments");
            StringBuilder body = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
                body.Append("<" + arguments[0][i] + ">" + SecurityElement.Escape(Format(values[i])) + "</" + arguments[0][i] + ">");
            XmlElement response = Post(myType, bstrActionName, body.ToString());
            object[] outValues = new object[arguments[1].Count];
            for (int i = 0; i < outValues.Length; i++)
            {
                XmlNode value = Child(response, arguments[1][i]);
                outValues[i] = (value == null) ? "" : value.InnerText;
            }
            // Out values are handed back as strings, the element's text or "" when it is missing,
            // whereas the Windows UPnP API converts out arguments to the types that their state
            // variables declare.
            pvOutActionArgs = outValues;
        }

        public object QueryStateVariable(string bstrVariableName)
        {
            XmlElement response = Post(NS_CONTROL, "QueryStateVariable", "<u:varName>" + SecurityElement.Escape(bstrVariableName) + "</u:varName>");
            XmlNode value = Child(response, "return");
            return (value == null) ? "" : value.InnerText;
        }

        private static XmlNode Child(XmlElement _parent, string _localName)
        {
            foreach (XmlNode node in _parent.ChildNodes)
                if (node.LocalName == _localName)
                    return node;
            return null;
        }

        private static string Format(object _value)
        {
            if (_value == null)
                return "";
            if (_value is bool)
                return ((bool)_value) ? "1" : "0";
            IFormattable formattable = _value as IFormattable;
            return (formattable != null) ? formattable.ToString(null, CultureInfo.InvariantCulture) : _value.ToString();
        }

        /// <summary>
        /// The action's argument names, from the SCPD read at the first call.
        /// </summary>
        private List<string>[] Action(string _name)
        {
            lock (this)
            {
                if (myActions == null)
                {
                    Dictionary<string, List<string>[]> actions = new Dictionary<string, List<string>[]>();
                    XmlDocument doc = new XmlDocument();
                    using (WebClient client = new WebClient())
                        doc.LoadXml(client.DownloadString(mySCPDURL));
                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("s", NS_SERVICE);
                    foreach (XmlElement action in doc.SelectNodes("/s:scpd/s:actionList/s:action", ns))
                    {
                        List<string>[] args = new List<string>[] { new List<string>(), new List<string>() };
                        foreach (XmlElement arg in action.SelectNodes("s:argumentList/s:argument", ns))
                        {
                            bool isOut = arg.SelectSingleNode("s:direction", ns).InnerText.Trim() == "out";
                            args[isOut ? 1 : 0].Add(arg.SelectSingleNode("s:name", ns).InnerText.Trim());
                        }
                        actions[action.SelectSingleNode("s:name", ns).InnerText.Trim()] = args;
                    }
                    myActions = actions;
                }
            }
            if (!myActions.ContainsKey(_name))
                throw new UPnPException(401, "Invalid Action " + _name);
            return myActions[_name];
        }

        /// <summary>
        /// Sends one SOAP 1.1 request and gives the response element, or throws the fault.
        /// </summary>
        private XmlElement Post(string _namespace, string _action, string _arguments)
        {
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
                + "<s:Body><u:" + _action + " xmlns:u=\"" + _namespace + "\">" + _arguments + "</u:" + _action + "></s:Body></s:Envelope>";
            byte[] data = Encoding.UTF8.GetBytes(envelope);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(myControlURL);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers.Add("SOAPACTION", "\"" + _namespace + "#" + _action + "\"");
            request.Timeout = 10000;
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
            string text;
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    text = reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null)
                    throw;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    text = reader.ReadToEnd();
                XmlDocument fault = new XmlDocument();
                try
                {
                    fault.LoadXml(text);
                }
                catch (XmlException)
                {
                    throw new UPnPException((int)response.StatusCode, response.StatusDescription);
                }
                XmlNode code = fault.SelectSingleNode("//*[local-name()='UPnPError']/*[local-name()='errorCode']");
                XmlNode description = fault.SelectSingleNode("//*[local-name()='UPnPError']/*[local-name()='errorDescription']");
                // Failures come out here as UPnPException, or as WebException when there is no
                // HTTP response, whereas the Windows UPnP API throws COMException with an HRESULT.
                throw new UPnPException(code == null ? (int)response.StatusCode : int.Parse(code.InnerText.Trim()),
                    description == null ? response.StatusDescription : description.InnerText.Trim());
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            XmlNode body = doc.SelectSingleNode("//*[local-name()='Body']");
            foreach (XmlNode node in body.ChildNodes)
                if (node is XmlElement)
                    return (XmlElement)node;
            throw new UPnPException(501, "Empty response to " + _action);
        }
    }
}
