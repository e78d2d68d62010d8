using System;
using UPNPLib;

namespace hs_client_quad_upnp
{
    /// <summary>
    /// Wraps a renderer's RenderingControl:1 service for the Master channel. A failed read gives 0
    /// or false.
    /// </summary>
    public class RendererControlService : UPnPServiceBase
    {
        public RendererControlService(UPnPAVDevice _device, IUPnPService _rcs) : base(_device, _rcs)
        {
        }

        public int GetVolume()
        {
            try
            {
                return int.Parse(Invoke("GetVolume")[0].ToString());
            }
            catch (Exception ex)
            {
                ExceptionMsg("GetVolume", ex.ToString());
                return (0);
            }
        }

        public void SetVolume(int _volume)
        {
            try
            {
                Invoke("SetVolume", (ushort)_volume);
            }
            catch (Exception ex)
            {
                ExceptionMsg("SetVolume", ex.ToString());
            }
        }

        public bool GetMute()
        {
            try
            {
                string mute = Invoke("GetMute")[0].ToString();
                return (mute == "1" || mute.ToLowerInvariant() == "true");
            }
            catch (Exception ex)
            {
                ExceptionMsg("GetMute", ex.ToString());
                return (false);
            }
        }

        public void SetMute(bool _mute)
        {
            try
            {
                Invoke("SetMute", _mute);
            }
            catch (Exception ex)
            {
                ExceptionMsg("SetMute", ex.ToString());
            }
        }

        /// <summary>
        /// Sends InstanceID and Channel "Master", then the desired value if one is given.
        /// </summary>
        private object[] Invoke(string _action, params object[] _value)
        {
            uint InstanceID = 0;
            if (myOnGetInstanceID != null) myOnGetInstanceID(ref InstanceID);
            object[] inArgs = new object[2 + _value.Length];
            inArgs[0] = InstanceID;
            inArgs[1] = "Master";
            _value.CopyTo(inArgs, 2);
            object Ret = null;
            myService.InvokeAction(_action, inArgs, ref Ret);
            return (object[])Ret;
        }
    }

    /// <summary>
    /// The ConnectionManager:1 service of a server or renderer; the plug-in keeps it and calls
    /// no action on it.
    /// </summary>
    public class ConnectionManagerService : UPnPServiceBase
    {
        public ConnectionManagerService(UPnPAVDevice _device, IUPnPService _cms) : base(_device, _cms)
        {
        }
    }
}
