/*
 * Wraps one UPnP AVTransport service and turns its actions into typed calls: transport control,
 * choosing media, play mode, and status queries. Each action invoked directly here builds a
 * positional argument array whose first slot is the instance ID. That ID starts at 0 and may be
 * changed by the myOnGetInstanceID hook before the call. The service returns its out-arguments as
 * an object array in the order the action defines. Failures are passed to ExceptionMsg instead of
 * being thrown, so queries return partly or wholly default objects and commands report nothing,
 * except SetAVTransportURI, which returns false.
 */
using System;
using hs_client_framework;
using UPNPLib;

namespace hs_client_quad_upnp
{
    public class AVTransportService : UPnPServiceBase
    {
        /// <summary>
        /// The service handle, kept here as well as passed to the base; most methods return a
        /// default at once while it is null.
        /// </summary>
        private IUPnPService myAVTS;
        public AVTransportService(UPnPAVDevice _device,IUPnPService _avts) : base(_device,_avts)
        {
            myAVTS = _avts;
        }

        /// <summary>
        /// Copies the eight out-arguments in order: track number, duration, metadata, URI, relative
        /// and absolute time, relative and absolute counter. Track is parsed as uint and the two
        /// counters as int, so a non-numeric value throws inside the try.
        /// </summary>
        public PositionInfo GetPositionInfo()
        {
            if (myAVTS == null) return (new PositionInfo());
            PositionInfo result = new PositionInfo();
            object[] InParamAction = new object[1];
            object[] OutParam = new object[8];
            object Ret = new object();
            //default instance ID
            uint InstanceID = 0;
            // The hook receives the ID by reference; if it leaves the ID untouched, instance 0 is
            // used.
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            try
            {
                myAVTS.InvokeAction("GetPositionInfo", InParamAction, ref Ret);
                OutParam = (object[])Ret;
                // A failure here or below leaves the fields already set, keeps the rest at their
                // defaults, and that partial result is still returned.
                result.Track = uint.Parse(OutParam[0].ToString());
                result.TrackDuration = OutParam[1].ToString();
                result.TrackMetaData = OutParam[2].ToString();
                result.TrackURI = OutParam[3].ToString();
                result.RelativeTime = OutParam[4].ToString();
                result.AbsoluteTime = OutParam[5].ToString();
                result.RelativeCount = int.Parse(OutParam[6].ToString());
                result.AbsoluteCount = int.Parse(OutParam[7].ToString());
            }
            catch(Exception ex)
            {
                ExceptionMsg("GetPositionInfo", ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// Same pattern as GetPositionInfo, but with nine out-arguments. Every one is kept as a
        /// string, including the track count, so nothing is parsed; failures come from the invoke,
        /// the cast, or a short or null out-argument.
        /// </summary>
        public MediaInfo GetMediaInfo()
        {
            if(myAVTS==null) return(new MediaInfo());
            MediaInfo result = new MediaInfo();
            object[] InParamAction = new object[1];
            object[] OutParam = new object[9];
            object Ret = new object();
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            try
            {
                myAVTS.InvokeAction("GetMediaInfo", InParamAction, ref Ret);
                OutParam = (object[])Ret;
                result.NrTracks = OutParam[0].ToString();
                result.MediaDuration = OutParam[1].ToString();
                result.CurrentURI = OutParam[2].ToString();
                result.CurrentURIMetaData = OutParam[3].ToString();
                result.NextURI = OutParam[4].ToString();
                result.NextURIMetaData = OutParam[5].ToString();
                result.PlayMedium = OutParam[6].ToString();
                result.RecordMedium = OutParam[7].ToString();
                result.WriteStatus = OutParam[8].ToString();
            }
            catch (Exception ex)
            {
                ExceptionMsg("GetMediaInfo", ex.ToString());
            }
            return (result);
        }

        /// <summary>
        /// Sends the new current URI and its metadata, in that order after the instance ID. Returns
        /// false when there is no service or the invoke throws, and true otherwise; whatever the
        /// action returns is not inspected.
        /// </summary>
        public bool SetAVTransportURI(string _CurrentURI, string _CurrentURIMetaData)
        {
            if (myAVTS == null) return false;
            object[] InParamAction = new object[3];
            object Ret = null;
            //default instance ID
            uint InstanceId = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceId);
            InParamAction.SetValue(InstanceId, 0);
            //current URI
            InParamAction.SetValue(_CurrentURI, 1);
            //current URIMetaData
            InParamAction.SetValue(_CurrentURIMetaData, 2);

            //invoke action
            try
            {
                myAVTS.InvokeAction("SetAVTransportURI", InParamAction, ref Ret);
            }
            catch (Exception ex)
            {
                ExceptionMsg("SetAVTransportURI", ex.ToString());
                return (false);
            }
            return (true);
        }

        /// <summary>
        /// Reads the CurrentPlayMode state variable instead of invoking an action and maps its text
        /// to PLAY_MODE. Any unlisted text falls back to pmNormal, as does a missing service.
        /// </summary>
        public PLAY_MODE CurrentPlayMode()
        {
            if (myAVTS == null) return (PLAY_MODE.pmNormal);
            switch(GetStateVariable("CurrentPlayMode"))
            {
                case "NORMAL":
                    return (PLAY_MODE.pmNormal);
                case "SHUFFLE":
                    return (PLAY_MODE.pmShuffle);
                case "REPEAT_ONE":
                    return (PLAY_MODE.pmRepeatOne);
                case "REPEAT_ALL":
                    return (PLAY_MODE.pmRepeatAll);
                case "RANDOM":
                    return (PLAY_MODE.pmRandom);
                default: return (PLAY_MODE.pmNormal);
            }
        }

        /// <summary>
        /// A missing service gives tsUnknown directly, while a failed GetTransportInfo gives
        /// whatever state a new TransportInfo holds.
        /// </summary>
        public TRANSPORT_STATE TransportState()
        {
            if (myAVTS == null) return (TRANSPORT_STATE.tsUnknown);
            TransportInfo transInfo = GetTransportInfo();
            return (transInfo.CurrentTransportState);
        }

        /// <summary>
        /// Maps the first out-argument, the transport state string, onto TRANSPORT_STATE; status
        /// and speed are kept as raw strings.
        /// </summary>
        public TransportInfo GetTransportInfo()
        {
            if (myAVTS == null) return (new TransportInfo());
            TransportInfo result = new TransportInfo();
            object[] InParamAction = new object[1];
            object[] OutParam = new object[3];
            object Ret = new object();
            //defaoult instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            try
            {
                myAVTS.InvokeAction("GetTransportInfo", InParamAction, ref Ret);
                OutParam = (object[])Ret;
                string st = OutParam[0].ToString();
                                                
                //map transtate
                switch (st)
                {
                    case "STOPPED": result.CurrentTransportState = TRANSPORT_STATE.tsStopped;
                                        break;
                    case "PLAYING": result.CurrentTransportState = TRANSPORT_STATE.tsPlaying;
                                        break;
                    case "TRANSITIONING": result.CurrentTransportState = TRANSPORT_STATE.tsTransitioning;
                                        break;
                    case "PAUSED_PLAYBACK": result.CurrentTransportState = TRANSPORT_STATE.tsPausedPlayback;
                                        break;
                    case "PAUSED_RECORDING": result.CurrentTransportState = TRANSPORT_STATE.tsPausedRecording;
                                        break;
                    case "RECORDING": result.CurrentTransportState = TRANSPORT_STATE.tsRecording;
                                        break;
                    case "NO_MEDIA_PRESENT": result.CurrentTransportState = TRANSPORT_STATE.tsNoMediaPresent;
                                        break;
                    default: result.CurrentTransportState = TRANSPORT_STATE.tsUnknown;
                                        break;
                }
                result.CurrentTransportStatus = OutParam[1].ToString();
                result.CurrentSpeed = OutParam[2].ToString();
            }
            catch (Exception ex)
            {
                ExceptionMsg("GetTransportInfo", ex.ToString());
            }
            return (result);
        }

        /// <summary>
        /// Unlike Pause and Stop, Play sends a second argument, the speed.
        /// </summary>
        public void Play()
        {
            if (myAVTS == null) return;
            object[] InParamAction = new object[2];
            object Ret = null;
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            //speed
            InParamAction.SetValue(1, 1);
            try
            {
                myAVTS.InvokeAction("Play", InParamAction, ref Ret);
            }
            catch (Exception ex)
            {
                ExceptionMsg("Play", ex.ToString());
            }
        }
        public void Pause()
        {
            if (myAVTS == null) return;
            object[] InParamAction = new object[1];
            object Ret = null;
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            try
            {
                myAVTS.InvokeAction("Pause", InParamAction, ref Ret);
            }
            catch (Exception ex)
            {
                ExceptionMsg("Pause", ex.ToString());
            }
        }
        public void Stop()
        {
            if (myAVTS == null) return;
            object[] InParamAction = new object[1];
            object Ret = null;
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            try
            {
                myAVTS.InvokeAction("Stop", InParamAction, ref Ret);
            }
            catch (Exception ex)
            {
                ExceptionMsg("Stop", ex.ToString());
            }

        }
        /// <summary>
        /// Next and Previous only resolve the instance ID here and leave the invoke to
        /// SimpleAction.
        /// </summary>
        public void Next()
        {
            if (myAVTS == null) return;
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            SimpleAction(InstanceID, "Next");
        }

        /// <summary>
        /// Seeks by track number: the unit is TRACK_NR and the target is _pos as decimal text. For
        /// example, Seek(3) sends (instance ID, "TRACK_NR", "3").
        /// </summary>
        public void Seek(int _pos)
        {
            if (myAVTS == null) return;
            object[] InParamAction = new object[3];
            object Ret = null;
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            //unit of count
            InParamAction.SetValue("TRACK_NR", 1);
            //pos of track
            InParamAction.SetValue(_pos.ToString(), 2);
            try
            {
                myAVTS.InvokeAction("Seek", InParamAction, ref Ret);
            }
            catch (Exception ex)
            {
                ExceptionMsg("Seek", ex.ToString());
            }

        }
        public void Previous()
        {
            if (myAVTS == null) return;
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            SimpleAction(InstanceID, "Previous");
        }

        /// <summary>
        /// Reads NumberOfTracks as a state variable, with no service check. Any exception, such as
        /// from a non-numeric value, returns 0.
        /// </summary>
        public int TrackCount()
        {
            try
            {
                return (int.Parse(GetStateVariable("NumberOfTracks")));
            }
            catch
            {
                return (0);
            }
        }
        /// <summary>
        /// Logs the request, then sends the mode using the same strings CurrentPlayMode reads back,
        /// so the five listed modes round-trip.
        /// </summary>
        public void SetPlayMode(PLAY_MODE pm)
        {
            if (myAVTS == null) return;
            CLog.logInfo("SetCurrentPlayMode = "+pm.ToString());
            object[] InParamAction = new object[2];
            object Ret = null;
            //default instance ID
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            InParamAction.SetValue(InstanceID, 0);
            switch(pm)
            {
                case PLAY_MODE.pmShuffle:
                    InParamAction.SetValue("SHUFFLE", 1);
                    break;
                case PLAY_MODE.pmRepeatAll:
                    InParamAction.SetValue("REPEAT_ALL", 1);
                    break;
                case PLAY_MODE.pmRepeatOne:
                    InParamAction.SetValue("REPEAT_ONE", 1);
                    break;
                case PLAY_MODE.pmRandom:
                    InParamAction.SetValue("RANDOM", 1);
                    break;
                // pmNormal and any other value are sent as NORMAL.
                default: //normal
                    InParamAction.SetValue("NORMAL", 1);
                    break;
            }
            try
            {
                myAVTS.InvokeAction("SetPlayMode", InParamAction, ref Ret);
            }
            catch (Exception ex)
            {
                ExceptionMsg("SetPlayMode", ex.ToString());
            }
        }
    }
}
