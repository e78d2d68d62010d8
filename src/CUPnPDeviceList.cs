/*
 * Keeps the known UPnP devices with one entry per UDN, merging live discovery data with saved user
 * settings and persisting those settings as upnp_device XML elements. Append with a device
 * refreshes only the fields the device supplies. Append with an entry overlays only the user
 * fields. Because of this, discovery and loading can happen in either order without creating
 * duplicates. Lookups by UDN fall back to the device's own name, or to enabled, when no entry
 * matches. Copy builds a list whose entries are separate objects from the source.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using hs_client_framework;

namespace hs_client_quad_upnp
{
    public class CUPnPDeviceList
    {
        /// <summary>
        /// Kept in insertion order. An entry's position never changes once it is added.
        /// </summary>
        public List<CUPnPDeviceInfo> Items;

        public CUPnPDeviceList()
        {
            Items = new List<CUPnPDeviceInfo>();
        }

        public int Count()
        {
            return Items.Count;
        }

        /// <summary>
        /// An entry with the same UDN keeps its display name, room and enabled flag, and only the
        /// device-supplied fields are overwritten. A new device gets blank display name and room
        /// and starts enabled.
        /// </summary>
        public void Append(UPnPAVDevice _device,DEVICE_TYPE _type)
        {
            foreach (CUPnPDeviceInfo rno in Items)
            {
                if (_device.UDN == rno.UDN)
                {
                    rno.Type = _type;
                    rno.DeviceName = _device.Name;
                    rno.Description = _device.Description;
                    rno.Manufactor = _device.Manufactor;
                    rno.ModellName = _device.ModellName;
                    rno.URL = _device.PresentaionURL;                 
                    return;
                }
            }
            CUPnPDeviceInfo rni = new CUPnPDeviceInfo();            
            rni.Type = _type;
            rni.UDN = _device.UDN;
            rni.DeviceName = _device.Name;
            rni.DisplayName = "";
            rni.RoomName = "";
            rni.Enabled = true;
            rni.Description = _device.Description;
            rni.Manufactor = _device.Manufactor;
            rni.ModellName = _device.ModellName;
            rni.URL = _device.PresentaionURL;
            Items.Add(rni);
        }

        /// <summary>
        /// The reverse of the device overload: a matching entry keeps its discovery fields and
        /// takes only the display name, room and enabled flag. An unknown UDN stores the given
        /// object itself, not a copy.
        /// </summary>
        public void Append(CUPnPDeviceInfo _ri)
        {
            foreach (CUPnPDeviceInfo rno in Items)
            {
                if (_ri.UDN == rno.UDN)
                {
                    rno.DisplayName = _ri.DisplayName;
                    rno.RoomName = _ri.RoomName;
                    rno.Enabled = _ri.Enabled;                    
                    return;
                }
            }
            Items.Add(_ri);
        }

        #region Reader
        
        /// <summary>
        /// The reader must be on the parent element; reading stops at its end element. Only entries
        /// of the given type are taken, as each quad saves the whole list. A missing display name or
        /// room becomes blank, as in a new entry; other missing attributes become null. A missing
        /// or invalid "enabled" gives false, because TryParse sets its output to false on failure.
        /// </summary>
        public void ReadXML(XmlReader _xml, DEVICE_TYPE _type)
        {
            // current element is renderer
            bool localEnabled = false;            
            try
            {                
                // An empty parent element such as <renderer/> has no end tag, so the loop would
                // never see an end element to stop at. In that case nothing is read.
                if (!_xml.IsEmptyElement)
                {
                    String parentName = _xml.Name;
                    // Element nodes at any depth are examined. Only those named upnp_device become
                    // entries, and everything else is passed over.
                    while (_xml.Read())
                    {
                        if (_xml.NodeType == XmlNodeType.EndElement && _xml.Name == parentName)
                        {
                            break;
                        }
                        if (_xml.NodeType == XmlNodeType.Element)
                        {
                            string name = _xml.Name;
                            if (name == "upnp_device")
                            {                                
                                CUPnPDeviceInfo ri = new CUPnPDeviceInfo();
                                if (_xml.GetAttribute("type") == "server")
                                {
                                    ri.Type = DEVICE_TYPE.dtServer;
                                }
                                else
                                {
                                    ri.Type = DEVICE_TYPE.dtRenderer;
                                }
                                ri.DeviceName = _xml.GetAttribute("name");
                                ri.RoomName = _xml.GetAttribute("room") ?? "";
                                ri.UDN = _xml.GetAttribute("udn");
                                bool.TryParse(_xml.GetAttribute("enabled"),out localEnabled);
                                ri.Enabled = localEnabled;
                                ri.DisplayName = _xml.GetAttribute("displayname") ?? "";                                
                                if (ri.Type == _type)
                                    Append(ri);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }            
        }

        

        /// <summary>
        /// The caller must already have opened the parent element. Every entry is written, whatever
        /// its type, as an upnp_device element with the same attributes that ReadXML reads back.
        /// Enabled is written as "True" or "False", which bool.TryParse accepts.
        /// </summary>
        public void WriteXML(XmlWriter _xml)
        {
            try
            {
                foreach (CUPnPDeviceInfo ri in Items)
                {
                    _xml.WriteStartElement("upnp_device");
                    _xml.WriteAttributeString("type", ri.TypeToString());
                    _xml.WriteAttributeString("name", ri.DeviceName);
                    _xml.WriteAttributeString("room", ri.RoomName);
                    _xml.WriteAttributeString("udn", ri.UDN);
                    _xml.WriteAttributeString("enabled", ri.Enabled.ToString());
                    _xml.WriteAttributeString("displayname", ri.DisplayName);
                    _xml.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        #endregion

        #region DeviceInfo section

        /// <summary>
        /// An unknown device counts as enabled, so a newly discovered device is used until the user
        /// disables it.
        /// </summary>
        public bool IsEnabled(UPnPAVDevice _device)
        {
            foreach (CUPnPDeviceInfo ri in Items)
            {
                if (ri.UDN == _device.UDN)
                {
                    return ri.Enabled;
                }
            }
            return true;
        }

        /// <summary>
        /// Same rule as the device overload: no entry means enabled.
        /// </summary>
        public bool IsEnabled(String _udn)
        {
            foreach (CUPnPDeviceInfo ri in Items)
            {
                if (ri.UDN == _udn)
                {
                    return ri.Enabled;
                }
            }
            return true;
        }

        /// <summary>
        /// A display name that is blank or only whitespace falls back to the device name stored in
        /// the entry. For example, "  " gives DeviceName. A device without an entry gets its live
        /// name.
        /// </summary>
        public string DisplayName(UPnPAVDevice _device)
        {
            foreach (CUPnPDeviceInfo ri in Items)
            {
                if (ri.UDN == _device.UDN)
                {
                    if (ri.DisplayName.Trim() == "")
                    {
                        return ri.DeviceName;
                    }
                    else
                    {
                        return ri.DisplayName;
                    }
                }
            }
            return _device.Name;
        }
        /// <summary>
        /// A blank room gives a translated generic label: "#upnp_server" for media servers and
        /// "#upnp_player" for all other devices. A device without an entry gets its own name, not a
        /// room label.
        /// </summary>
        public string RoomName(UPnPAVDevice _device)
        {            
            foreach (CUPnPDeviceInfo ri in Items)
            {
                if (ri.UDN == _device.UDN)
                {
                    if (ri.RoomName.Trim()=="")
                    {                        
                        if (_device is UPnPMediaServer)
                        {
                            return CTranslate.translate("#upnp_server");
                        }
                        else                       
                        {                          
                            return CTranslate.translate("#upnp_player");
                        }
                    }
                    else
                    {
                        return ri.RoomName;
                    }
                }
            }
            return _device.Name;
        }

        /// <summary>
        /// Gives the same result as IsEnabled(string): true for an unknown UDN.
        /// </summary>
        public Boolean UDNEnabled(String _udn)
        {            
            foreach (CUPnPDeviceInfo ri in Items)
            {
                if (ri.UDN == _udn)
                {
                    return ri.Enabled;
                }
            }            
            return true;
        }

        #endregion

        /// <summary>
        /// Each entry goes through the copy constructor, so editing entries in the copy leaves the
        /// source list unchanged.
        /// </summary>
        public static CUPnPDeviceList Copy(CUPnPDeviceList _rList)
        {
            CUPnPDeviceList cpy = new CUPnPDeviceList();
            foreach (CUPnPDeviceInfo ri in _rList.Items)
            {
                CUPnPDeviceInfo cpyri = new CUPnPDeviceInfo(ri);
                cpy.Items.Add(cpyri);
            }

            return cpy;
        }
    }
}
