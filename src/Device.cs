/*
 * Discovers UPnP AV devices and reads media metadata for them. UPnPControlPoint fills server and
 * renderer lists either with blocking searches or with asynchronous ones. Asynchronous results
 * come back through UPnPDeviceFinderCallback into DeviceFound, DeviceRemoved and SearchComplete,
 * and are told apart by the stored find handles. Each device wrapper copies its description fields
 * once when built and attaches service wrappers by matching service type URNs.
 * MetaInformationReader downloads a track URL on a worker thread into a temp file, reads its tags
 * and front cover with AudioGenie2, and caches the result in a 100-entry list. It reports through
 * a delegate that runs on that worker thread unless the URL is already cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UPNPLib;  
using hs_client_framework;
using System.Net;
using System.IO;
using System.Threading;

namespace hs_client_quad_upnp
{
    /// <summary>
    /// Base wrapper holding a snapshot of a device's description, copied once in the constructor.
    /// </summary>
    public class UPnPAVDevice
    {
        protected IUPnPDevice myDevice;
        protected string  myID = "unknown";
        protected string  myFriendlyName = "friendly name";
        protected string  myModelName = "model name";
        protected string  myModelNumber = "model nubmer";
        protected string  myManufactureName = "manufacture name";
        protected string  mySerialNumber = "serial number";
        protected string  myUniqueDeviceName = "";
        protected string  myName = "";
        protected string  myDescription = "description";
        protected string  myPresentationURL = "URL";
        protected string  myDocumentURL = "";
        public bool Enabled = true;

        public UPnPAVDevice(IUPnPDevice _device)
        {
            myDevice = _device; 
            myFriendlyName = _device.FriendlyName;
            // ID and UDN both come from UniqueDeviceName, so they always hold the same value.
            myID = _device.UniqueDeviceName;
            myModelName = _device.ModelName;
            myModelNumber = _device.ModelNumber;
            myManufactureName = _device.ManufacturerName;
            mySerialNumber = _device.SerialNumber;
            myUniqueDeviceName = _device.UniqueDeviceName;
            myDescription = _device.Description;
            myPresentationURL = _device.PresentationURL;
            // This cast throws if the device object lacks document access; the Find methods catch
            // that per device, log it and skip the device.
            myDocumentURL = ((IUPnPDeviceDocumentAccess)_device).GetDocumentURL();
        }

        public string ID
        {
            get { return (myID); }
        }
        /// <summary>
        /// The getter goes through the virtual GetName, so a subclass can change what is read,
        /// while the setter always writes the friendly name.
        /// </summary>
        public string Name
        {
            get { return (GetName()); }
            set { myFriendlyName = value; }
        }
        public string SerialNumber
        {
            get { return (mySerialNumber); }
        }
        public string UDN
        {
            get { return (myUniqueDeviceName); }
        }
        public string Description
        {
            get { return (myDescription); }
        }
        public string Manufactor
        {
            get { return (myManufactureName); }
        }
        public string ModellName
        {
            get { return (myModelName); }
        }
        public string PresentaionURL
        {
            get { return (myPresentationURL); }
        }
        public string IPAddress
        {
            get { return(getIPAddress()); }
        }

        private string getIPAddress()
        {
            try
            {
                return (myDocumentURL.Replace("http://","").Split(':')[0]);
            }
            catch
            {
                return ("");
            }
         }

        protected virtual string GetName()
        {
            return (myFriendlyName);
        }

        /// <summary>
        /// Prefers myName and falls back to GetName while myName is empty.
        /// </summary>
        protected virtual string GetDisplayName()
        {
            if (myName == "") return (GetName());
            return (myName);
        }

    }

    /// <summary>
    /// Media server wrapper that attaches its ContentDirectory and ConnectionManager services and
    /// browses once during construction, so building one makes network calls.
    /// </summary>
    public class UPnPMediaServer : UPnPAVDevice
    {
        public ConnectionManagerService myCMS;
        public ContentDirectoryService myCDS;
        public List<MediaObject> mediaList = new List<MediaObject>();

        public UPnPMediaServer(IUPnPDevice _device) : base(_device)
        {
            //find Services in UPNP-Device
            FindServices();

            // Without a ContentDirectory service, mediaList stays the empty list from its
            // initializer; otherwise it is replaced by what BrowseContainer returns for a null
            // argument.
            if (myCDS != null)
            {
                //browse Container
                mediaList = myCDS.BrowseContainer(null);
            }
        }

        /// <summary>
        /// Service types are matched exactly against the version 1 URNs, so other versions are
        /// ignored; if a type appears twice, the later one wins.
        /// </summary>
        private void FindServices()
        {
            //services
            myCDS = null;
            myCMS = null;

            if (myDevice == null) return;
            foreach (IUPnPService srv in myDevice.Services)
            {
                if (srv != null)
                {
                    if (srv.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:ContentDirectory:1")
                    {
                        myCDS = new ContentDirectoryService(this, srv);
                    }
                    else if (srv.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:ConnectionManager:1")
                    {
                        myCMS = new ConnectionManagerService(this, srv);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Renderer wrapper that attaches AVTransport, RenderingControl and ConnectionManager services
    /// when the device offers them, leaving a field null otherwise.
    /// </summary>
    public class UPnPMediaRenderer : UPnPAVDevice
    {
        public AVTransportService myAVTS;
        public RendererControlService myRCS;
        public ConnectionManagerService myCMS;

        public UPnPMediaRenderer(IUPnPDevice _device) : base(_device)
        {
            myDevice = _device;
            FindServices();
        }

        private void FindServices()
        {
            //active services
            myAVTS = null;

            if (myDevice == null) return;
            foreach (IUPnPService srv in myDevice.Services)
            {
                if (srv != null)
                {
                    if (srv.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:AVTransport:1")
                        myAVTS = new AVTransportService(this, srv);
                    else if (srv.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:RenderingControl:1")
                        myRCS = new RendererControlService(this, srv);
                    else if (srv.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:ConnectionManager:1")
                        myCMS = new ConnectionManagerService(this, srv);
                }
            }
        }
    }


    /// <summary>
    /// Owns the server and renderer lists and the events that report changes to them. One
    /// long-lived finder serves the asynchronous searches and the per-UDN checks, while each
    /// blocking search creates its own finder.
    /// </summary>
    public class UPnPControlPoint
    {
        public List<UPnPMediaServer> myServerList;
        public List<UPnPMediaRenderer> myRendererList;

        public DelegateOnDeviceUpdate myOnSearchRendererComplete;
        public DelegateOnDeviceAdd myOnRendererAdd;
        public DelegateOnDeviceRemove myOnRendererRemove;
        public DelegateOnDeviceUpdate myOnSearchServerComplete;
        public DelegateOnDeviceAdd myOnServerAdd;
        public DelegateOnDeviceRemove myOnServerRemove;

        /// <summary>
        /// Handles returned by CreateAsyncFind. Callbacks carry the handle, which routes a found or
        /// removed device to the renderer or the server list; both handles are 0 until the first
        /// asynchronous find.
        /// </summary>
        private int soMediaServers;
        private int soMediaRenderers;
        private UPnPDeviceFinder myDeviceFinder;
        /// <summary>
        /// The constructor points this callback's delegates at DeviceFound, DeviceRemoved and
        /// SearchComplete before any search can start.
        /// </summary>
        public UPnPDeviceFinderCallback myFinderCallback = new UPnPDeviceFinderCallback();

        public UPnPControlPoint()
        {
			myDeviceFinder = new UPnPDeviceFinder();
            myFinderCallback.myDeviceFound = DeviceFound;
            myFinderCallback.myDeviceRemoved = DeviceRemoved;
            myFinderCallback.mySearchComplete = SearchComplete;
			myServerList = new List<UPnPMediaServer>();
			myRendererList = new List<UPnPMediaRenderer>();
        }

        /// <summary>
        /// Linear search by UDN; returns the first match or null.
        /// </summary>
        public UPnPMediaServer GetServerByUDN(string _udn)
        {
            foreach(UPnPMediaServer ms in myServerList)
            {
                if(ms.UDN == _udn)
                    return(ms);
            }
            return(null);
        }


        /// <summary>
        /// Blocking search, since FindByType returns only after the search ends. The list is
        /// cleared first, and a device whose wrapper constructor throws is logged and left out, so
        /// the others still load.
        /// </summary>
        public void FindRenderer()
        {
            // find them
            UPnPDeviceFinder devFinder = new UPnPDeviceFinder();
            IUPnPDevices uPnPDevices = (IUPnPDevices)devFinder.FindByType("urn:schemas-upnp-org:device:MediaRenderer:1", 0);
            UPnPMediaRenderer ma = null;

            myRendererList.Clear();

            foreach (IUPnPDevice uPnPDevice in uPnPDevices)
            {
                try
                {
                    ma = new UPnPMediaRenderer(uPnPDevice);
                    myRendererList.Add(ma);
                }
                catch(Exception ex)
                {
                    CLog.logError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Clears the list and starts a search whose devices arrive later through DeviceFound.
        /// Calling it again replaces the stored handle, so only the newest search's callbacks reach
        /// the renderer branch.
        /// </summary>
        public void FindRendererAsync()
        {
            try
            {
                myRendererList.Clear();
                soMediaRenderers = myDeviceFinder.CreateAsyncFind("urn:schemas-upnp-org:device:MediaRenderer:1", 0, myFinderCallback);
                myDeviceFinder.StartAsyncFind(soMediaRenderers);
            }
            catch(Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// Cancels the search with the stored handle; any error is logged.
        /// </summary>
        public void FindRendererStop()
        {
            try
            {
                myDeviceFinder.CancelAsyncFind(soMediaRenderers);
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// Checks each enabled renderer with a blocking FindByUDN and drops those no longer found,
        /// raising myOnRendererRemove with the UDN. It walks backwards so RemoveAt does not shift
        /// entries still to be visited; disabled renderers are kept unchecked.
        /// </summary>
        public void CheckRenderer()
        {
            // find them for remove
            for (int i = (myRendererList.Count - 1); i >= 0; i--)
            {

                if (myRendererList[i].Enabled)
                {
                    if (myDeviceFinder.FindByUDN(myRendererList[i].UDN)==null)
                    {
                        string _udn = myRendererList[i].UDN;
                        myRendererList.RemoveAt(i);
                        
                        if (myOnRendererRemove != null)
                            myOnRendererRemove(_udn);
                    }
                }
            }
        }
        /// <summary>
        /// Checks one UDN without touching the list.
        /// </summary>
        public bool CheckRenderer(string _udn)
        {
            return (myDeviceFinder.FindByUDN(_udn) != null);
        }

        /// <summary>
        /// Blocking server search in the same pattern as FindRenderer; each UPnPMediaServer also
        /// browses its content while being built.
        /// </summary>
        public void FindServer()
        {
            // find them
            UPnPDeviceFinder devFinder = new UPnPDeviceFinder();
            IUPnPDevices uPnPDevices = (IUPnPDevices)devFinder.FindByType("urn:schemas-upnp-org:device:MediaServer:1", 0);
            myServerList.Clear();

            UPnPMediaServer ms = null;
            foreach (IUPnPDevice uPnPDevice in uPnPDevices)
            {
                try
                {
                    ms = new UPnPMediaServer(uPnPDevice);
                    myServerList.Add(ms);
                }
                catch (Exception ex)
                {
                    CLog.logError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Asynchronous counterpart of FindServer; servers arrive through DeviceFound matched
        /// against soMediaServers.
        /// </summary>
        public void FindServerAsync()
        {
            try
            {
                myServerList.Clear();
                soMediaServers = myDeviceFinder.CreateAsyncFind("urn:schemas-upnp-org:device:MediaServer:1", 0, myFinderCallback);
                myDeviceFinder.StartAsyncFind(soMediaServers);
            }
            catch (Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        public void FindServerStop()
        {
            try
            {
                myDeviceFinder.CancelAsyncFind(soMediaServers);
            }
            catch(Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }

        /// <summary>
        /// Runs for each device an asynchronous search reports, and the handle picks the list. A
        /// UDN already present is skipped, so repeated notifications add nothing. The add event
        /// fires only after the wrapper is built and added; a constructor exception is logged and
        /// the device is not added.
        /// </summary>
        private void DeviceFound(int _find, IUPnPDevice _dev)
        {
            try
            {
                bool insert = true;
                // check MediaRenderer
                if (_find == soMediaRenderers)
                {
                    //CHECK
                    insert = true;
                    foreach (UPnPMediaRenderer r in myRendererList)
                    {
                        if (r.UDN == _dev.UniqueDeviceName)
                            insert = false;
                    }
                    if (insert)
                    {
                        myRendererList.Add(new UPnPMediaRenderer(_dev));
                        if (myOnRendererAdd != null) myOnRendererAdd(_dev.UniqueDeviceName);
                    }
                }
                // check MediaServer
                if (_find == soMediaServers)
                {
                    //CHECK
                    insert = true;
                    foreach (UPnPMediaServer r in myServerList)
                    {
                        if (r.UDN == _dev.UniqueDeviceName)
                            insert = false;
                    }
                    if (insert)
                    {
                        myServerList.Add(new UPnPMediaServer(_dev));
                        if (myOnServerAdd != null) myOnServerAdd(_dev.UniqueDeviceName);
                    }
                }
            }
            catch(Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }
        /// <summary>
        /// Removes the entry with the reported UDN from the list the handle selects, searching from
        /// the end and stopping at the first match. The remove event is raised only for enabled
        /// devices, so a disabled device disappears silently.
        /// </summary>
        private void DeviceRemoved(int _find, string _udn)
        {
            try
            {
                if (_find == soMediaRenderers)
                {
                    for (int i = (myRendererList.Count - 1); i >= 0; i--)
                    {
                        if (myRendererList[i].UDN == _udn)
                        {
                            bool callEvent = myRendererList[i].Enabled;
                            myRendererList.RemoveAt(i);
                            if (myOnRendererRemove != null && callEvent)
                                myOnRendererRemove(_udn);
                            break;
                        }
                    }
                }
                if (_find == soMediaServers)
                {
                    for (int i = (myServerList.Count - 1); i >= 0; i--)
                    {
                        if (myServerList[i].UDN == _udn)
                        {
                            bool callEvent = myServerList[i].Enabled;
                            myServerList.RemoveAt(i);
                            if (myOnServerRemove != null && callEvent)
                                myOnServerRemove(_udn);
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                CLog.logError(ex.ToString());
            }
        }
        /// <summary>
        /// Raises the search-complete event whose handle matches the finished search.
        /// </summary>
        private void SearchComplete(int _find)
        {
            if ((_find == soMediaRenderers) && (myOnSearchRendererComplete != null))
                myOnSearchRendererComplete();
            if ((_find == soMediaServers) && (myOnSearchServerComplete != null))
                myOnSearchServerComplete();
        }

        /// <summary>
        /// Blocking search for servers and then renderers, replacing both lists; it behaves like
        /// FindServer followed by FindRenderer, except that one finder serves both.
        /// </summary>
        public void FindDevices()
        {
            // find them
			UPnPDeviceFinder devFinder = new UPnPDeviceFinder();

			IUPnPDevices uPnPDevices = (IUPnPDevices)devFinder.FindByType("urn:schemas-upnp-org:device:MediaServer:1", 0);

			myServerList.Clear();
			UPnPMediaServer ms = null;
			foreach (IUPnPDevice uPnPDevice in uPnPDevices)
			{
                try
                {
				    ms = new UPnPMediaServer(uPnPDevice);
					myServerList.Add(ms);
                }
                catch (Exception ex)
                {
                    CLog.logError(ex.ToString());
                }
			}


			// find them
			uPnPDevices = (IUPnPDevices)devFinder.FindByType("urn:schemas-upnp-org:device:MediaRenderer:1", 0);			
			myRendererList.Clear();
			UPnPMediaRenderer ma = null;
			foreach (IUPnPDevice uPnPDevice in uPnPDevices)
			{
                try
			    {
				    ma = new UPnPMediaRenderer(uPnPDevice);
				    myRendererList.Add(ma);
                }
                catch (Exception ex)
                {
                    CLog.logError(ex.ToString());
                }
            }
		}
    }

    /// <summary>
    /// Adapter for the COM finder callback: each method forwards to its delegate when one is set
    /// and returns 0, the success code.
    /// </summary>
    public class UPnPDeviceFinderCallback : IUPnPDeviceFinderCallback
    {
        public delegate void DelegateUPnPDeviceFound(int _finddata, IUPnPDevice _dev);
        public delegate void DelegateUPnPDeviceRemoved(int _finddata, string _udn);
        public delegate void DelegateUPnPSearchComplete(int _finddata);

        public DelegateUPnPDeviceFound myDeviceFound;
        public DelegateUPnPDeviceRemoved myDeviceRemoved;
        public DelegateUPnPSearchComplete mySearchComplete;

        public int DeviceAdded(int lFindData, IUPnPDevice pDevice)
        {
            if (myDeviceFound != null)
                myDeviceFound(lFindData, pDevice);
            return (0);
        }

        public int DeviceRemoved(int lFindData, string bstrUDN)
        {
            if (myDeviceRemoved != null)
                myDeviceRemoved(lFindData, bstrUDN);
            return (0);
        }

        public int SearchComplete(int lFindData)
        {
            if (mySearchComplete != null)
                mySearchComplete(lFindData);
            return (0);
        }
    }

    /// <summary>
    /// Tag data cached per URL. cover first holds a slot number as text and is later replaced by a
    /// cover file path or an empty string.
    /// </summary>
    public class MetaInformation
    {
        public string url = "";
        public string artist = "";
        public string album = "";
        public string title = "";
        public string track = "";
        public string cover = "";

        public MetaInformation(int _idx)
        {
            cover = _idx.ToString();
        }
    }

    /// <summary>
    /// Holds up to 100 entries keyed by URL, plus a counter naming the slot that the next miss will
    /// use.
    /// </summary>
    public class MetaInformationCash
    {
        public List<MetaInformation> Items;
        private int cnt;

        public MetaInformationCash()
        {
            Items = new List<MetaInformation>();
        }

        /// <summary>
        /// An entry whose URL is already present is ignored and does not advance the slot counter.
        /// </summary>
        public void Append(MetaInformation _mi)
        {
            foreach (MetaInformation m in Items)
            {
                if (_mi.url == m.url) return;
            }
            // At most 100 entries are held, one for each slot; the oldest goes first.
            if (Items.Count >= 100) Items.RemoveAt(0);
            Items.Add(_mi);
            cnt++;
            // Slot numbers wrap to 0 after 99, so a new entry takes the cover file of the one
            // evicted.
            if (cnt == 100) cnt = 0;
        }

        /// <summary>
        /// On a miss, returns a fresh, unstored entry with an empty url and cover set to the
        /// current slot. For example, after 3 appends cover is "3", which later names the file
        /// &lt;temp&gt;&lt;id&gt;_3.jpg.
        /// </summary>
        public MetaInformation GetMetaInformation(string _url)
        {
            foreach (MetaInformation m in Items)
            {
                if (m.url == _url) return (m);
            }
            return (new MetaInformation(cnt));
        }
    }


    /// <summary>
    /// Shares one entry (myMetaInformation) and one cover path (myCover) between the caller's
    /// thread and the download thread.
    /// </summary>
    public class MetaInformationReader
    {
        public delegate void UpdateMetaDataDelegate(MetaInformation mi);
        private delegate void UpdateDataDelegate();

        /// <summary>
        /// Bound to callUpdateData in the constructor and called directly at the end of the
        /// download thread, so the update delegate runs on that thread.
        /// </summary>
        private UpdateDataDelegate myUpdateData;

        private Thread myLoadMP3Thread;
        private HttpWebRequest loadMP3request;
        private MetaInformation myMetaInformation;
        private MetaInformationCash myInfoCash;
        private UpdateMetaDataDelegate myDlgUpdateMetaData;

        /// <summary>
        /// Base name of the temp files after colons become underscores: the download uses it as is,
        /// and the extracted cover adds .jpg.
        /// </summary>
        private string myID = "qc.mp3";
        private string myCover = "";

        /// <summary>
        /// These read AudioGenie2's current state, which is the most recently analysed file, not a
        /// cached entry.
        /// </summary>
        public string Artist
        {
            get { return (GetArtist()); }
        }
        public string Album
        {
            get { return (GetAlbum()); }
        }
        public string Titel
        {
            get { return (GetTitel()); }
        }

        public MetaInformationReader(UpdateMetaDataDelegate _dlg, string _id)
        {
            myDlgUpdateMetaData = _dlg;
            myID = _id;
            myInfoCash = new MetaInformationCash();
            //set popup key here
            try
            {
                // Any exception from setting the key is swallowed, so construction continues.
                AudioGenie2.SetPopupKey("YOUR_AUDIOGENIE_POPUP_KEY");
            }
            catch
            {
            }
            myUpdateData = new UpdateDataDelegate(callUpdateData);
        }

        private string GetArtist()
		{
			return (AudioGenie2.AUDIOArtist);
		}
		private string GetAlbum()
		{
			return (AudioGenie2.AUDIOAlbum);
		}
		private string GetTitel()
		{
			return (AudioGenie2.AUDIOTitle);
		}

        /// <summary>
        /// Accepts only text starting with "http", case-sensitive, so "https" also passes. On a
        /// cache hit the delegate is called at once with the cached entry. On a miss the new entry
        /// takes the URL and a download starts, and the delegate is called later from the worker
        /// thread.
        /// </summary>
        public void AnalyseURL(string _url)
        {
            try
            {
                if (_url.Length < 4) return;
                if (_url.Substring(0, 4) != "http") return;

                // check Cash
                myMetaInformation = myInfoCash.GetMetaInformation(_url);
                if (myMetaInformation.url == "")
                {
                    myMetaInformation.url = _url;
                    //load and analyse
                    startLoadFromServer(myMetaInformation.url);
                }
                else
                {
                    // update ui
                    if(myDlgUpdateMetaData!=null)
                        myDlgUpdateMetaData(myInfoCash.GetMetaInformation(_url));
                }
            }
            catch (Exception e)
            {
                CLog.logError("UPnP AnalyseMetaInfo: "+e.ToString());
            }
        }

        /// <summary>
        /// Cache lookup that stores nothing; returns null when the URL is not cached.
        /// </summary>
        public MetaInformation CheckURL(string _url)
        {
            MetaInformation mi = myInfoCash.GetMetaInformation(_url);
            if (mi.url == "") return (null);
            return (mi);
        }

        /// <summary>
        /// Copies AudioGenie2's tags into the shared entry, gives it a slot-specific cover file,
        /// caches it and notifies.
        /// </summary>
        private void callUpdateData()
        {
            try
            {
                myMetaInformation.artist = AudioGenie2.AUDIOArtist;
                myMetaInformation.album = AudioGenie2.AUDIOAlbum;
                myMetaInformation.title = AudioGenie2.AUDIOTitle;
                myMetaInformation.track = AudioGenie2.AUDIOTrack;

                if (myCover != "")
                {
                    try
                    {
                        // The cover is copied to a name carrying the slot number because the next
                        // download extracts to the same myCover.jpg; slot 7 gives
                        // <temp><id>_7.jpg.
                        string cf = myCover + "_" + myMetaInformation.cover + ".jpg";
                        File.Copy(myCover + ".jpg", cf, true);
                        Thread.Sleep(300);
                        myMetaInformation.cover = cf;
                    }
                    catch(Exception ex)
                    {
                        CLog.logInfo("UPnP MetaInfoReader callUpdateData: "+ex.ToString());
                    }
                }
                else
                    myMetaInformation.cover = "";
                
                // save to cash
                myInfoCash.Append(myMetaInformation);

                if (myDlgUpdateMetaData != null) myDlgUpdateMetaData(myMetaInformation);
            }
            catch (Exception e)
            {
                CLog.logInfo("UPnP MetaInfoReader callUpdateData: "+e.ToString());
            }
        }

        /// <summary>
        /// Aborts and waits for any running download before starting a new thread with the URL, so
        /// one download thread runs at a time.
        /// </summary>
        private void startLoadFromServer(string _url)
        {
            try
            {
                if ((myLoadMP3Thread != null) && (myLoadMP3Thread.IsAlive))
                { 
                    myLoadMP3Thread.Abort();
                    myLoadMP3Thread.Join();
                }
                ParameterizedThreadStart pts;
                pts = new ParameterizedThreadStart(loadFromServerThread);
                myLoadMP3Thread = new Thread(pts);
                myLoadMP3Thread.Start(_url);
            }
            catch (Exception e)
            {
                CLog.logError(e.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread: download, then analyse, then callUpdateData, in that order.
        /// Analysis and the update happen even when the download failed.
        /// </summary>
        private void loadFromServerThread(object _ourl)
        {
            string load_path = Path.GetTempPath()+myID.Replace(':', '_');
            string ourl = (string)_ourl;
            HttpWebResponse rsp = null;
            Stream stream = null;
            myCover = "";
            // download the mp3
            try
            {
                // The previous download is removed, so a failed one is not analysed as this track.
                File.Delete(load_path);
                // Any earlier request is aborted before the new one replaces it.
                if (loadMP3request != null)
                {
                    loadMP3request.Abort();
                }
                loadMP3request = (HttpWebRequest)WebRequest.Create(ourl);
                rsp = (HttpWebResponse)loadMP3request.GetResponse();
                stream = rsp.GetResponseStream();
                // save to file
                try
                {
                    using (FileStream sw = new FileStream(load_path, FileMode.Create, FileAccess.Write))
                    {
                        // The response is copied in 4096-byte chunks until Read returns 0.
                        int bytes = 0;
                        byte[] fileContent = new byte[1024*4];
                        while ((bytes = stream.Read(fileContent, 0,1024*4)) != 0)
                        {
                            sw.Write(fileContent, 0, bytes);
                        }
                    }
                }
                catch (Exception e)
                {
                    CLog.logError("UPnP MetaInformationReader.loadFromServerThread(1):" + e.ToString());
                }
            }
            catch(Exception e)
            {
                CLog.logError("UPnP MetaInformationReader.loadFromServerThread(2):" + e.ToString());
            }
            finally
            {
                // stream and rsp are null if the request or response failed.
                try
                {
                    stream?.Close();
                    stream?.Dispose();
                    rsp?.Close();
                }
                catch (Exception e)
                {
                    CLog.logError("UPnP MetaInformationReader.loadFromServerThread(3):" + e.ToString());
                }
            }
            try
            {
                // analyse
                loadMP3request = null;
                // Analysis and picture extraction go through AudioGenie2's shared state, which the
                // Artist, Album and Titel properties also read.
                AudioGenie2.AUDIOAnalyzeFile(load_path);
                int max = AudioGenie2.ID3V2GetPictureCount();
                if (max > 0)
                {
                    for (short i = 1; i <= max; i++)
                    {
                        // Picture type 3 is the ID3v2 front cover; each match is written to the
                        // same myCover.jpg, so the last front cover found wins.
                        if (AudioGenie2.ID3V2GetPictureType(i) == 3)
                        {
                            myCover = Path.GetTempPath() + myID.Replace(':', '_');
                            AudioGenie2.ID3V2GetPictureFile(myCover + ".jpg", i);
                            Thread.Sleep(300);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // A failed analysis leaves no cover path, so callUpdateData clears the entry's
                // cover.
                myCover = "";
                CLog.logError("UPnP MetaInformationReader.loadFromServerThread(4):" + e.ToString());
            }
            // Reached after every download attempt, so the cache and delegate are updated even
            // when the download failed.
            if (myUpdateData != null) myUpdateData();
        }
    }
}
