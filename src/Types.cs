/*
 * Shared enums, delegate types and plain holders for the out values of AVTransport queries; none
 * of them carries logic, and the holders keep empty strings, zeros and tsUnknown until they are
 * filled.
 */
namespace hs_client_quad_upnp
{
    /// <summary>
    /// tsUnknown comes first, so it is the enum's default value.
    /// </summary>
    public enum TRANSPORT_STATE
    {
        tsUnknown,
        tsStopped,
        tsPlaying,
        tsTransitioning,
        tsPausedPlayback,
        tsPausedRecording,
        tsRecording,
        tsNoMediaPresent
    }

    public enum PLAY_MODE
    {
        pmNormal,
        pmShuffle,
        pmRepeatOne,
        pmRepeatAll,
        pmRandom
    }

    public enum PLAY_STATE
    {
        psStopped,
        psPlaying,
        psPaused
    }

    public enum RENDERER_STATE
    {
        rsStandard,
        rsPlaylist,
        rsPlayer
    }

    public enum VIEW_MODE
    {
        vmPlayer,
        vmPlaylist,
        vmPlayerOverview
    }

    public enum CLOSE_MODE
    {
        cm_OK,
        cm_Cancel,
        cm_Delete
    }

    public enum DEVICE_TYPE
    {
        dtServer,
        dtRenderer,
        dtAudio
    }

    public delegate void DelegateOnDeviceUpdate();
    public delegate void DelegateOnDeviceAdd(string _udn);
    public delegate void DelegateOnDeviceRemove(string _udn);
    public delegate void DelegateOnSavePlaylist(CPlaylist _pl);
    public delegate void DelegateOnRendererStateChange(RENDERER_STATE _rs);
    public delegate void DelegateOnPlayListUpdate();
    public delegate void DelegateOnAudioPlayerChange(CAudioPlayer _player, string _name);
    public delegate void DelegateOnUpdateSongList(int _pos);
    /// <summary>
    /// The handler fills the InstanceID by ref; RendererControlService sends 0 when no handler is
    /// set.
    /// </summary>
    public delegate void DelegateOnGetInstanceID(ref uint _instanceID);

    /// <summary>
    /// Out values of AVTransport GetPositionInfo, as AVTransportService fills them.
    /// </summary>
    public class PositionInfo
    {
        /// <summary>
        /// Track and both counts stay 0 until they are filled.
        /// </summary>
        public uint Track = 0;
        public string TrackDuration = "";
        public string TrackMetaData = "";
        public string TrackURI = "";
        public string RelativeTime = "";
        public string AbsoluteTime = "";
        public int RelativeCount = 0;
        public int AbsoluteCount = 0;
    }

    /// <summary>
    /// Out values of AVTransport GetMediaInfo.
    /// </summary>
    public class MediaInfo
    {
        /// <summary>
        /// Every value is held as a string, NrTracks and MediaDuration included.
        /// </summary>
        public string NrTracks = "";
        public string MediaDuration = "";
        public string CurrentURI = "";
        public string CurrentURIMetaData = "";
        public string NextURI = "";
        public string NextURIMetaData = "";
        public string PlayMedium = "";
        public string RecordMedium = "";
        public string WriteStatus = "";
    }

    /// <summary>
    /// Out values of AVTransport GetTransportInfo.
    /// </summary>
    public class TransportInfo
    {
        /// <summary>
        /// Stays tsUnknown until a transport state is read.
        /// </summary>
        public TRANSPORT_STATE CurrentTransportState = TRANSPORT_STATE.tsUnknown;
        public string CurrentTransportStatus = "";
        public string CurrentSpeed = "";
    }
}
