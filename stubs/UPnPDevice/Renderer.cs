// Stand-in UPnP MediaServer and MediaRenderer for the plug-in's tests and tries (not a real DLNA
// device): the renderer keeps its transport state and plays nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace UPnPDevice
{
    /// <summary>AVTransport and RenderingControl state of one renderer instance. The time played runs
    /// on the clock while PLAYING; at the track's duration (known for this server's files) the
    /// renderer goes to STOPPED.</summary>
    public class Renderer
    {
        private static readonly string[] PlayModes = { "NORMAL", "SHUFFLE", "REPEAT_ONE", "REPEAT_ALL", "RANDOM" };

        private MediaLibrary myLibrary;
        private string myURI = "";
        private string myMetaData = "";
        private List<string> myTracks = new List<string>();
        private int myTrack = 0;
        private string myState = "NO_MEDIA_PRESENT";
        private string myPlayMode = "NORMAL";
        private TimeSpan myPlayed = TimeSpan.Zero;
        private DateTime myStarted;
        private int myVolume = 50;
        private bool myMute = false;

        public Renderer(MediaLibrary _library)
        {
            myLibrary = _library;
        }

        public string[] Invoke(string _action, Dictionary<string, string> _args)
        {
            lock (this)
            {
                Update();
                switch (_action)
                {
                    // The InstanceID argument is never read, so every instance id reaches this one
                    // renderer, whereas the AVTransport service answers an unknown instance with
                    // fault 718.
                    case "SetAVTransportURI": return SetURI(Arg(_args, "CurrentURI"), Arg(_args, "CurrentURIMetaData"));
                    case "Play":
                        if (myTracks.Count == 0) throw new UPnPFault(701, "Transition not available");
                        if (myState != "PLAYING") { myStarted = DateTime.UtcNow; myState = "PLAYING"; }
                        return new string[0];
                    case "Pause":
                        if (myState != "PLAYING") throw new UPnPFault(701, "Transition not available");
                        myPlayed = Played();
                        myState = "PAUSED_PLAYBACK";
                        return new string[0];
                    case "Stop":
                        if (myTracks.Count > 0) myState = "STOPPED";
                        myPlayed = TimeSpan.Zero;
                        return new string[0];
                    case "Next": return GoTo(myTrack + 1);
                    case "Previous": return GoTo(myTrack - 1);
                    case "Seek":
                        int target;
                        // Only the TRACK_NR unit seeks here; AVTransport seek units such as
                        // REL_TIME and ABS_TIME get fault 710 in this stub.
                        if (Arg(_args, "Unit") != "TRACK_NR" || !int.TryParse(Arg(_args, "Target"), out target))
                            throw new UPnPFault(710, "Seek mode not supported");
                        return GoTo(target - 1);
                    case "SetPlayMode":
                        if (!PlayModes.Contains(Arg(_args, "NewPlayMode"))) throw new UPnPFault(712, "Play mode not supported");
                        // The play mode is only stored and reported; Next, Previous and the end of
                        // a track behave the same in every mode.
                        myPlayMode = Arg(_args, "NewPlayMode");
                        return new string[0];
                    case "GetPositionInfo":
                        string played = Time(Played());
                        return new string[] { (myTracks.Count == 0 ? 0 : myTrack + 1).ToString(), Time(Duration()), "", TrackURI(), played, played, "2147483647", "2147483647" };
                    case "GetTransportInfo": return new string[] { myState, "OK", "1" };
                    case "GetMediaInfo":
                        TimeSpan total = TimeSpan.Zero;
                        foreach (string track in myTracks) total += DurationOf(track);
                        return new string[] { myTracks.Count.ToString(), Time(total), myURI, myMetaData, "", "", "NETWORK", "NOT_IMPLEMENTED", "NOT_IMPLEMENTED" };
                    case "GetVolume": return new string[] { myVolume.ToString() };
                    case "SetVolume":
                        int volume;
                        if (!int.TryParse(Arg(_args, "DesiredVolume"), out volume) || volume < 0 || volume > 100)
                            throw new UPnPFault(601, "Argument Value Out of Range");
                        myVolume = volume;
                        return new string[0];
                    case "GetMute": return new string[] { myMute ? "1" : "0" };
                    case "SetMute":
                        string mute = Arg(_args, "DesiredMute").ToLowerInvariant();
                        // Only "1" and "true" mean muted; "yes" reads as false here, while the
                        // UPnP boolean type also accepts yes and no.
                        myMute = (mute == "1" || mute == "true");
                        return new string[0];
                }
                throw new UPnPFault(401, "Invalid Action");
            }
        }

        /// <summary>CurrentPlayMode, NumberOfTracks and TransportState.</summary>
        public string QueryStateVariable(string _name)
        {
            lock (this)
            {
                Update();
                switch (_name)
                {
                    case "CurrentPlayMode": return myPlayMode;
                    case "NumberOfTracks": return myTracks.Count.ToString();
                    case "TransportState": return myState;
                }
                throw new UPnPFault(404, "Invalid Var");
            }
        }

        private static string Arg(Dictionary<string, string> _args, string _name)
        {
            string value;
            if (!_args.TryGetValue(_name, out value)) throw new UPnPFault(402, "Invalid Args");
            return value;
        }

        /// <summary>An .m3u URI is read into its track list; any other URI is one track.</summary>
        private string[] SetURI(string _uri, string _metaData)
        {
            List<string> tracks = new List<string>();
            if (_uri.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using (WebClient client = new WebClient())
                        foreach (string line in client.DownloadString(_uri).Split('\n'))
                            if (line.Trim() != "" && !line.StartsWith("#"))
                                tracks.Add(line.Trim());
                }
                catch (WebException)
                {
                    throw new UPnPFault(716, "Resource not found");
                }
            }
            else
                tracks.Add(_uri);
            myURI = _uri;
            myMetaData = _metaData;
            myTracks = tracks;
            myTrack = 0;
            myPlayed = TimeSpan.Zero;
            myState = "STOPPED";
            return new string[0];
        }

        private string[] GoTo(int _track)
        {
            if (_track < 0 || _track >= myTracks.Count) throw new UPnPFault(711, "Illegal seek target");
            myTrack = _track;
            myPlayed = TimeSpan.Zero;
            myStarted = DateTime.UtcNow;
            return new string[0];
        }

        private TimeSpan Played()
        {
            return (myState == "PLAYING") ? myPlayed + (DateTime.UtcNow - myStarted) : myPlayed;
        }

        private string TrackURI()
        {
            return (myTracks.Count == 0) ? "" : myTracks[myTrack];
        }

        private TimeSpan Duration()
        {
            return DurationOf(TrackURI());
        }

        private TimeSpan DurationOf(string _uri)
        {
            MediaNode node = myLibrary.FindByURL(_uri);
            return (node == null) ? TimeSpan.Zero : node.Duration;
        }

        /// <summary>The end of a track of known duration stops the renderer.</summary>
        private void Update()
        {
            TimeSpan duration = Duration();
            if (myState == "PLAYING" && duration > TimeSpan.Zero && Played() >= duration)
            {
                // At the end of a track the renderer stops instead of going on to the next track
                // of the list.
                myState = "STOPPED";
                myPlayed = TimeSpan.Zero;
            }
        }

        private static string Time(TimeSpan _time)
        {
            return ((int)_time.TotalHours).ToString() + ":" + _time.ToString("mm\\:ss");
        }
    }
}
