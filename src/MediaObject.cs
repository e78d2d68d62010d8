/*
 * Turns one DIDL-Lite element into an object: the base reads the id, title, class and first
 * resource URL, MediaItem adds artist and album, and MediaContainer marks itself as a directory.
 * Each object also keeps XMLDump, its own element wrapped in a new DIDL-Lite root, and can produce
 * a shallow copy flagged as a pseudo entry.
 */
using System;
using System.Xml;

namespace hs_client_quad_upnp
{
    /// <summary>
    /// One object of a content directory, built from its DIDL-Lite element. XMLDump is the
    /// DIDL-Lite document holding just this object, as sent with SetAVTransportURI.
    /// </summary>
    public class MediaObject
    {
        public const string NS_DIDL = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        public const string NS_DC = "http://purl.org/dc/elements/1.1/";
        public const string NS_UPNP = "urn:schemas-upnp-org:metadata-1-0/upnp/";

        public string ID = "";
        public string Title = "";
        public string ClassName = "";
        public string XMLDump = "";
        public UPnPMediaServer MediaServer;
        public bool isPseudo = false;
        public bool hasPlayed = false;
        public bool myIsDir = false;
        private string myURI = "";

        public MediaObject(XmlElement _element, UPnPMediaServer _server)
        {
            MediaServer = _server;
            ID = _element.GetAttribute("id");
            Title = ChildText(_element, NS_DC, "title");
            ClassName = ChildText(_element, NS_UPNP, "class");
            // The XmlElement indexer gives the first matching child, so only the first res is
            // kept; without one, the URI stays "".
            myURI = ChildText(_element, NS_DIDL, "res");

            // A fresh document is built so that XMLDump holds only this element, under a DIDL-Lite
            // root that declares the dc and upnp prefixes.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("DIDL-Lite", NS_DIDL);
            root.SetAttribute("xmlns:dc", NS_DC);
            root.SetAttribute("xmlns:upnp", NS_UPNP);
            doc.AppendChild(root);
            root.AppendChild(doc.ImportNode(_element, true));
            XMLDump = doc.OuterXml;
        }

        /// <summary>
        /// The first res URL, or "" when the object has none.
        /// </summary>
        public string URI()
        {
            return myURI;
        }

        /// <summary>
        /// A copy shown as the "play all" first line of its own folder.
        /// </summary>
        internal MediaObject PseudoCopy()
        {
            // MemberwiseClone is shallow: the copy shares MediaServer and every string, so ID and
            // XMLDump match the folder, and only isPseudo differs.
            MediaObject copy = (MediaObject)MemberwiseClone();
            copy.isPseudo = true;
            return copy;
        }

        protected static string ChildText(XmlElement _element, string _ns, string _name)
        {
            XmlElement child = _element[_name, _ns];
            // The text is trimmed, and a missing child gives "".
            return (child == null) ? "" : child.InnerText.Trim();
        }
    }

    public class MediaItem : MediaObject
    {
        public string Artist = "";
        public string Album = "";

        public MediaItem(XmlElement _element, UPnPMediaServer _server) : base(_element, _server)
        {
            Artist = ChildText(_element, NS_UPNP, "artist");
            // dc:creator is used only when upnp:artist is missing or blank after trimming.
            if (Artist == "")
                Artist = ChildText(_element, NS_DC, "creator");
            Album = ChildText(_element, NS_UPNP, "album");
        }

        public void WriteToXML(XmlWriter _xml)
        {
            // Writes one flat item element that has the fields as attributes, with uri taken from
            // URI().
            _xml.WriteStartElement("item");
            _xml.WriteAttributeString("id", ID);
            _xml.WriteAttributeString("artist", Artist);
            _xml.WriteAttributeString("album", Album);
            _xml.WriteAttributeString("title", Title);
            _xml.WriteAttributeString("uri", URI());
            _xml.WriteEndElement();
        }
    }

    public class MediaContainer : MediaObject
    {
        public MediaContainer(XmlElement _element, UPnPMediaServer _server) : base(_element, _server)
        {
            // Only containers set myIsDir.
            myIsDir = true;
        }
    }
}
