/*
 * Holds one UPnP device entry: identity and description taken from the device, plus the user
 * settings (display name, room, enabled) that CUPnPDeviceList saves as XML.
 */
using System;
using hs_client_framework;

namespace hs_client_quad_upnp
{
    public class CUPnPDeviceInfo : IComparable
    {
        public DEVICE_TYPE Type;
        public string UDN;                       
        public string DeviceName;
        public string DisplayName;
        public string RoomName;
        public string Description;
        public string Manufactor;
        public string ModellName;
        public string URL;
        public bool Enabled;



        public CUPnPDeviceInfo()
        {
        }

        /// <summary>
        /// Copies every field. The strings are shared references, which is harmless because strings
        /// cannot change.
        /// </summary>
        public CUPnPDeviceInfo(CUPnPDeviceInfo ri)
        {
            Type = ri.Type;
            UDN = ri.UDN;
            DeviceName = ri.DeviceName;
            DisplayName = ri.DisplayName;
            RoomName = ri.RoomName;
            Description = ri.Description;
            Manufactor = ri.Manufactor;
            ModellName = ri.ModellName;
            URL = ri.URL;
            Enabled = ri.Enabled;
        }

        /// <summary>
        /// Compares entries by display name. Any object that is not an entry counts as equal,
        /// returning 0.
        /// </summary>
        public int CompareTo(object _o)
        {            
            if (_o is CUPnPDeviceInfo)
            {
                return DisplayName.CompareTo(((CUPnPDeviceInfo)_o).DisplayName);
            }
            return 0;
        }

        /// <summary>
        /// Every type other than server is written as "renderer", matching ReadXML, which reads
        /// every value except "server" as a renderer.
        /// </summary>
        public string TypeToString()
        {
            if (Type == DEVICE_TYPE.dtServer)
            {
                return "server";
            }
            else
            {
                return "renderer";
            }
        }
    }
}
