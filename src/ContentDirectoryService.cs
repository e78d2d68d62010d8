using System;
using System.Collections.Generic;
using System.Xml;
using UPNPLib;

namespace hs_client_quad_upnp
{
    /// <summary>
    /// Wraps a server's ContentDirectory:1 service. Results are parsed from DIDL-Lite into items
    /// and containers of the server; a failed call is logged and gives an empty list or null.
    /// </summary>
    public class ContentDirectoryService : UPnPServiceBase
    {
        /// <summary>
        /// When set, a browsed folder starts with a copy of itself as the "play all" line.
        /// </summary>
        public static bool myUsePseudo = false;

        private UPnPMediaServer myServer;

        public ContentDirectoryService(UPnPMediaServer _server, IUPnPService _cds) : base(_server, _cds)
        {
            myServer = _server;
        }

        /// <summary>
        /// The children of _parent, or of the root "0" when _parent is null. Pages are fetched
        /// until TotalMatches is reached.
        /// </summary>
        public List<MediaObject> BrowseContainer(MediaObject _parent)
        {
            List<MediaObject> result = new List<MediaObject>();
            if (myUsePseudo && _parent != null)
                result.Add(_parent.PseudoCopy());
            string id = (_parent == null) ? "0" : _parent.ID;
            try
            {
                int total = 0;
                int start = 0;
                do
                {
                    object[] outArgs = Browse(id, "BrowseDirectChildren", start, 0);
                    List<MediaObject> page = ParseDIDL(outArgs[0].ToString());
                    result.AddRange(page);
                    total = int.Parse(outArgs[2].ToString());
                    start += page.Count;
                    if (page.Count == 0)
                        break;
                } while (start < total);
            }
            catch (Exception ex)
            {
                ExceptionMsg("Browse " + id, ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// The object itself with all its details, or null.
        /// </summary>
        public MediaObject BrowseMediaObject(string _id)
        {
            try
            {
                List<MediaObject> list = ParseDIDL(Browse(_id, "BrowseMetadata", 0, 0)[0].ToString());
                if (list.Count > 0)
                    return list[0];
            }
            catch (Exception ex)
            {
                ExceptionMsg("BrowseMetadata " + _id, ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Searches below _containerID for _text in the title, artist and album, each when its flag
        /// is set, at most _max results.
        /// </summary>
        public List<MediaObject> Search(string _containerID, string _text, bool _title, bool _artist, bool _album, int _max)
        {
            List<string> terms = new List<string>();
            string value = "\"" + (_text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (_title)
                terms.Add("dc:title contains " + value);
            if (_artist)
                terms.Add("upnp:artist contains " + value);
            if (_album)
                terms.Add("upnp:album contains " + value);
            return SearchCriteria(_containerID, string.Join(" or ", terms), _max);
        }

        /// <summary>
        /// The first item on the server with exactly this artist, album and title, or null.
        /// </summary>
        public MediaObject FindMediaObject(string _artist, string _album, string _title)
        {
            foreach (MediaObject mo in Search("0", _title, true, false, false, 0))
            {
                MediaItem mi = mo as MediaItem;
                if (mi != null && mi.Title == _title && mi.Artist == _artist && mi.Album == _album)
                    return mi;
            }
            return null;
        }

        private List<MediaObject> SearchCriteria(string _containerID, string _criteria, int _max)
        {
            object Ret = null;
            try
            {
                object[] inArgs = new object[] { _containerID, _criteria, "*", 0u, (uint)_max, "" };
                myService.InvokeAction("Search", inArgs, ref Ret);
                return ParseDIDL(((object[])Ret)[0].ToString());
            }
            catch (Exception ex)
            {
                ExceptionMsg("Search " + _criteria, ex.ToString());
                return new List<MediaObject>();
            }
        }

        /// <summary>
        /// Out order: Result, NumberReturned, TotalMatches, UpdateID.
        /// </summary>
        private object[] Browse(string _id, string _flag, int _start, int _count)
        {
            object Ret = null;
            object[] inArgs = new object[] { _id, _flag, "*", (uint)_start, (uint)_count, "" };
            myService.InvokeAction("Browse", inArgs, ref Ret);
            return (object[])Ret;
        }

        private List<MediaObject> ParseDIDL(string _didl)
        {
            List<MediaObject> result = new List<MediaObject>();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(_didl);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null)
                    continue;
                if (element.LocalName == "container")
                    result.Add(new MediaContainer(element, myServer));
                else if (element.LocalName == "item")
                    result.Add(new MediaItem(element, myServer));
            }
            return result;
        }
    }
}
