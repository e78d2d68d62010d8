// Stand-in UPnP MediaServer and MediaRenderer for the plug-in's tests and tries (not a real DLNA
// device): the ContentDirectory over one folder of audio files, tags read with TagLibSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace UPnPDevice
{
    /// <summary>One folder or audio file; "0" is the media folder itself.</summary>
    public class MediaNode
    {
        public string Id;
        public string ParentId;
        public string Path;
        public bool IsDir;
        public string Title = "";
        public string Artist = "";
        public string Album = "";
        public uint Track;
        public TimeSpan Duration;
        public string Mime = "";
        public List<MediaNode> Children = new List<MediaNode>();
    }

    /// <summary>A content directory fault, answered as a SOAP UPnPError.</summary>
    public class UPnPFault : Exception
    {
        public int Code;

        public UPnPFault(int _code, string _description) : base(_description)
        {
            Code = _code;
        }
    }

    public class MediaLibrary
    {
        private static readonly Dictionary<string, string> AudioTypes = new Dictionary<string, string>
        {
            { ".mp3", "audio/mpeg" }, { ".flac", "audio/flac" }, { ".ogg", "audio/ogg" },
            { ".wav", "audio/wav" }, { ".m4a", "audio/mp4" }, { ".wma", "audio/x-ms-wma" }
        };

        private Dictionary<string, MediaNode> myNodes = new Dictionary<string, MediaNode>();
        private string myBaseURL;

        private MediaNode myRoot;

        /// <summary>Reads the folder once; ids follow the sorted walk, so they stay the same for the
        /// same folder.</summary>
        public MediaLibrary(string _folder, string _baseURL)
        {
            myBaseURL = _baseURL;
            myRoot = new MediaNode { Id = "0", ParentId = "-1", Path = _folder, IsDir = true, Title = System.IO.Path.GetFileName(_folder.TrimEnd('/', '\\')) };
            myNodes["0"] = myRoot;
            Walk(myRoot);
        }

        private void Walk(MediaNode _dir)
        {
            foreach (string dir in Directory.GetDirectories(_dir.Path).OrderBy(d => d, StringComparer.Ordinal))
            {
                MediaNode node = Add(_dir, dir, true);
                node.Title = System.IO.Path.GetFileName(dir);
                Walk(node);
            }
            foreach (string file in Directory.GetFiles(_dir.Path).OrderBy(f => f, StringComparer.Ordinal))
            {
                string mime;
                if (!AudioTypes.TryGetValue(System.IO.Path.GetExtension(file).ToLowerInvariant(), out mime))
                    continue;
                MediaNode node = Add(_dir, file, false);
                node.Mime = mime;
                node.Title = System.IO.Path.GetFileNameWithoutExtension(file);
                try
                {
                    using (TagLib.File tags = TagLib.File.Create(file))
                    {
                        if (!string.IsNullOrEmpty(tags.Tag.Title)) node.Title = tags.Tag.Title;
                        node.Artist = tags.Tag.FirstPerformer ?? "";
                        node.Album = tags.Tag.Album ?? "";
                        node.Track = tags.Tag.Track;
                        node.Duration = tags.Properties.Duration;
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("tags of " + file + ": " + e.Message);
                }
            }
        }

        private MediaNode Add(MediaNode _parent, string _path, bool _isDir)
        {
            MediaNode node = new MediaNode { Id = (myNodes.Count).ToString(), ParentId = _parent.Id, Path = _path, IsDir = _isDir };
            myNodes[node.Id] = node;
            _parent.Children.Add(node);
            return node;
        }

        public MediaNode Get(string _id)
        {
            MediaNode node;
            if (_id == null || !myNodes.TryGetValue(_id, out node))
                throw new UPnPFault(701, "No such object");
            return node;
        }

        public string MediaURL(MediaNode _node)
        {
            return myBaseURL + (_node.IsDir ? "playlist/" + _node.Id + ".m3u" : "media/" + _node.Id);
        }

        /// <summary>The audio file a URL of this server points at, or null.</summary>
        public MediaNode FindByURL(string _url)
        {
            string prefix = myBaseURL + "media/";
            if (_url == null || !_url.StartsWith(prefix))
                return null;
            MediaNode node;
            return myNodes.TryGetValue(_url.Substring(prefix.Length), out node) ? node : null;
        }

        /// <summary>The folder's tracks, one URL a line.</summary>
        public string Playlist(MediaNode _dir)
        {
            StringBuilder m3u = new StringBuilder("#EXTM3U\n");
            foreach (MediaNode node in _dir.Children.Where(c => !c.IsDir))
                m3u.Append(MediaURL(node) + "\n");
            return m3u.ToString();
        }

        /// <summary>Out values Result, NumberReturned, TotalMatches, UpdateID.</summary>
        public string[] Browse(string _id, string _flag, int _start, int _count)
        {
            // A UPnP ContentDirectory Browse also takes Filter and SortCriteria; this stub takes
            // neither, so every result carries all properties, in the order of the sorted folder
            // walk.
            MediaNode node = Get(_id);
            if (_flag == "BrowseMetadata")
                return Page(new List<MediaNode> { node }, 0, 0);
            if (_flag != "BrowseDirectChildren")
                throw new UPnPFault(402, "Invalid Args");
            return Page(node.Children, _start, _count);
        }

        /// <summary>Tracks below the container that match criteria made of prop contains "v" or
        /// prop = "v" over dc:title, upnp:artist and upnp:album, joined by and / or ("and" binds
        /// first); "*" matches every track.</summary>
        public string[] Search(string _containerId, string _criteria, int _start, int _count)
        {
            // The UPnP search grammar also has operators such as !=, <, exists and derivedfrom,
            // and parentheses; this parser takes only contains and = over dc:title, upnp:artist
            // and upnp:album, and answers anything else with fault 708.
            List<List<Func<MediaNode, bool>>> alternatives = ParseCriteria(_criteria);
            List<MediaNode> found = new List<MediaNode>();
            Collect(Get(_containerId), alternatives, found);
            return Page(found, _start, _count);
        }

        private void Collect(MediaNode _dir, List<List<Func<MediaNode, bool>>> _alternatives, List<MediaNode> _found)
        {
            foreach (MediaNode node in _dir.Children)
            {
                if (node.IsDir)
                    Collect(node, _alternatives, _found);
                else if (_alternatives.Any(all => all.All(test => test(node))))
                    _found.Add(node);
            }
        }

        private static List<List<Func<MediaNode, bool>>> ParseCriteria(string _criteria)
        {
            List<List<Func<MediaNode, bool>>> alternatives = new List<List<Func<MediaNode, bool>>>();
            string text = (_criteria ?? "").Trim();
            if (text == "*")
            {
                alternatives.Add(new List<Func<MediaNode, bool>>());
                return alternatives;
            }
            List<Func<MediaNode, bool>> current = new List<Func<MediaNode, bool>>();
            alternatives.Add(current);
            int pos = 0;
            while (true)
            {
                string prop = Word(text, ref pos);
                string op = Word(text, ref pos);
                string value = Quoted(text, ref pos);
                Func<MediaNode, string> field;
                if (prop == "dc:title") field = n => n.Title;
                else if (prop == "upnp:artist") field = n => n.Artist;
                else if (prop == "upnp:album") field = n => n.Album;
                else throw new UPnPFault(708, "Unsupported or invalid search criteria");
                if (op == "contains")
                    current.Add(n => field(n).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
                else if (op == "=")
                    current.Add(n => field(n) == value);
                else
                    throw new UPnPFault(708, "Unsupported or invalid search criteria");
                string join = Word(text, ref pos);
                if (join == "")
                    return alternatives;
                if (join == "or")
                {
                    current = new List<Func<MediaNode, bool>>();
                    alternatives.Add(current);
                }
                else if (join != "and")
                    throw new UPnPFault(708, "Unsupported or invalid search criteria");
            }
        }

        private static string Word(string _text, ref int _pos)
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
            int start = _pos;
            while (_pos < _text.Length && !char.IsWhiteSpace(_text[_pos])) _pos++;
            return _text.Substring(start, _pos - start);
        }

        private static string Quoted(string _text, ref int _pos)
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
            if (_pos >= _text.Length || _text[_pos] != '"')
                throw new UPnPFault(708, "Unsupported or invalid search criteria");
            StringBuilder value = new StringBuilder();
            for (_pos++; _pos < _text.Length; _pos++)
            {
                if (_text[_pos] == '\\' && _pos + 1 < _text.Length)
                    value.Append(_text[++_pos]);
                else if (_text[_pos] == '"')
                {
                    _pos++;
                    return value.ToString();
                }
                else
                    value.Append(_text[_pos]);
            }
            throw new UPnPFault(708, "Unsupported or invalid search criteria");
        }

        private string[] Page(List<MediaNode> _nodes, int _start, int _count)
        {
            List<MediaNode> page = _nodes.Skip(_start).Take(_count == 0 ? int.MaxValue : _count).ToList();
            StringBuilder didl = new StringBuilder("<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">");
            foreach (MediaNode node in page)
                didl.Append(DIDL(node));
            didl.Append("</DIDL-Lite>");
            // The update id is fixed at "1", unlike a real ContentDirectory, whose update ids
            // change when content changes; this library is read once in the constructor and never
            // changes.
            return new string[] { didl.ToString(), page.Count.ToString(), _nodes.Count.ToString(), "1" };
        }

        /// <summary>A folder holding tracks and no folders is an album; a folder carries a res to
        /// the .m3u of its tracks.</summary>
        private string DIDL(MediaNode _node)
        {
            string title = "<dc:title>" + SecurityElement.Escape(_node.Title) + "</dc:title>";
            if (_node.IsDir)
            {
                bool album = _node.Children.Count > 0 && _node.Children.All(c => !c.IsDir);
                return "<container id=\"" + _node.Id + "\" parentID=\"" + _node.ParentId + "\" childCount=\"" + _node.Children.Count
                    + "\" restricted=\"1\" searchable=\"1\">" + title
                    + "<upnp:class>" + (album ? "object.container.album.musicAlbum" : "object.container") + "</upnp:class>"
                    + "<res protocolInfo=\"http-get:*:audio/x-mpegurl:*\">" + MediaURL(_node) + "</res></container>";
            }
            TimeSpan d = _node.Duration;
            return "<item id=\"" + _node.Id + "\" parentID=\"" + _node.ParentId + "\" restricted=\"1\">" + title
                + "<dc:creator>" + SecurityElement.Escape(_node.Artist) + "</dc:creator>"
                + "<upnp:artist>" + SecurityElement.Escape(_node.Artist) + "</upnp:artist>"
                + "<upnp:album>" + SecurityElement.Escape(_node.Album) + "</upnp:album>"
                + "<upnp:originalTrackNumber>" + _node.Track + "</upnp:originalTrackNumber>"
                + "<upnp:class>object.item.audioItem.musicTrack</upnp:class>"
                + "<res protocolInfo=\"http-get:*:" + _node.Mime + ":*\" duration=\"" + (int)d.TotalHours + ":" + d.ToString("mm\\:ss\\.fff")
                + "\" size=\"" + new FileInfo(_node.Path).Length + "\">" + MediaURL(_node) + "</res></item>";
        }
    }
}
