/*
 * Models saved playlists as entries holding a server UDN, artist, album and title rather than
 * object IDs, and stores them as XML. Each CPlaylist writes a playlist element with name and date
 * attributes that wraps item elements; CPlaylists writes the playlists in sequence and reads them
 * back. The readXML methods expect the reader on the start element they consume and read up to its
 * matching end element. findMediaObject looks an entry up again on a server by its text fields.
 * Append caps a playlist at 100 items and the collection at MaxPlaylists.
 */
using System;
using System.Collections.Generic;
using hs_client_framework;

namespace hs_client_quad_upnp
{
  //-------------------------------------------------
  public class CPlaylistItem
  {
    private string myServerUDN;
    private string myArtist;
    private string myAlbum;
    private string myTitle;

    public string ServerUDN
    {
      get { return myServerUDN; }
    }

    public string Artist
    {
      get { return myArtist; }
    }

    public string Album
    {
      get { return myAlbum; }
    }

    public string Title
    {
      get { return myTitle; }
    }



    /// <summary>
    /// Stores the four values as given; the entry can't be changed afterwards.
    /// </summary>
    public CPlaylistItem (string _server, string _artist, string _album, string _title)
    {
      myServerUDN = _server;
      myArtist = _artist;
      myAlbum = _album;
      myTitle = _title;
    }

    public void writeXML (System.Xml.XmlWriter _xml)
    {
      try
      {
        _xml.WriteStartElement ("item");
        _xml.WriteAttributeString ("server", myServerUDN);
        _xml.WriteAttributeString ("artist", myArtist);
        _xml.WriteAttributeString ("album", myAlbum);
        _xml.WriteAttributeString ("title", myTitle);
        _xml.WriteEndElement ();
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString ());
      }
    }

    /// <summary>
    /// The lookup uses artist, album and title; the stored server UDN is not passed.
    /// </summary>
    public MediaObject findMediaObject (UPnPMediaServer _server)
    {
      return _server.myCDS.FindMediaObject (myArtist, myAlbum, myTitle);
    }

    /// <summary>
    /// Example: artist "A" and title "T" give "A - T".
    /// </summary>
    public override string ToString ()
    {
      return myArtist + " - " + myTitle;
    }
  }

  //------------------------------------------------
  public class CPlaylist : IComparable
  {
    /// <summary>
    /// Shared icon used for every row that getDataList builds.
    /// </summary>
    public static string iconAudioItem = "";

    private List<CPlaylistItem> myPlaylist;
    private string myName = "";
    private DateTime myDate;

    public List<CPlaylistItem> Items
    {
      get { return myPlaylist; }
    }

    /// <summary>
    /// Orders playlists by name using string.CompareTo; any other object compares as equal.
    /// CPlaylists.getDataList sorts with this.
    /// </summary>
    public int CompareTo (object _o)
    {
      if (_o is CPlaylist)
      {
        return Name.CompareTo (((CPlaylist) _o).Name);
      }
      return 0;
    }
    public string Name
    {
      get { return myName; }
    }
    public DateTime CreateDate
    {
      get { return myDate; }
      set { myDate = value; }
    }
    public int Count
    {
      get { return myPlaylist.Count; }
    }


    /// <summary>
    /// The date starts at the moment of creation.
    /// </summary>
    public CPlaylist (string _name)
    {
      myPlaylist = new List<CPlaylistItem> ();
      myName = _name;
      myDate = DateTime.Now;
    }

    /// <summary>
    /// Refuses the 101st item. Each accepted item resets the date to now, so CreateDate follows the
    /// last addition.
    /// </summary>
    public bool Append (CPlaylistItem _itm)
    {
      if (myPlaylist.Count < 100)
      {
        myDate = DateTime.Now;
        myPlaylist.Add (_itm);
        return true;
      }
      return false;
    }

    public List<CListeDataItem> getDataList ()
    {
      List<CListeDataItem> _localList = new List<CListeDataItem> ();

      try
      {
        foreach (var item in myPlaylist)
        {
          CListeDataItem lcdi = new CListeDataItem ();
          lcdi.myText1 = item.Artist + " - " + item.Album;
          lcdi.myText2 = item.Title;
          lcdi.myIcon = iconAudioItem;
          _localList.Add (lcdi);
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString ());
      }
      return _localList;
    }

    /// <summary>
    /// An empty playlist element returns at once without moving the reader. Items are added
    /// straight to the list, so the 100-item cap of Append does not apply when loading.
    /// </summary>
    public void readXML (System.Xml.XmlReader _xml)
    {
      CPlaylistItem li = null;
      try
      {
        if (_xml.IsEmptyElement == false)
        {
          string lsECName = _xml.Name;

          while (_xml.Read ())
          {
            if (_xml.NodeType == System.Xml.XmlNodeType.EndElement && _xml.Name == lsECName)
            {
              break;
            }

            if (_xml.NodeType == System.Xml.XmlNodeType.Element)
            {
              string elementName = _xml.Name;

              if (elementName == "item")
              {
                li = new CPlaylistItem (_xml.GetAttribute ("server"),
                  _xml.GetAttribute ("artist"),
                  _xml.GetAttribute ("album"),
                  _xml.GetAttribute ("title"));
                myPlaylist.Add (li);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString ());
      }
    }

    /// <summary>
    /// The date is written with DateTime.ToString() in the current culture, and CPlaylists.readXML
    /// parses it back with TryParse under the same culture rules.
    /// </summary>
    public void writeXML (System.Xml.XmlWriter _xml)
    {
      try
      {
        _xml.WriteStartElement ("playlist");
        _xml.WriteAttributeString ("name", Name);
        _xml.WriteAttributeString ("date", myDate.ToString ());
        foreach (CPlaylistItem i in myPlaylist)
        {
          i.writeXML (_xml);
        }
        _xml.WriteEndElement ();
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString ());
      }
    }
  }

  //----------------------------------------
  public class CPlaylists
  {
    public static string iconPlaylist = "";

    public int MaxPlaylists
    {
      get { return myMaxPlaylists; }
      set { myMaxPlaylists = value; }
    }
    /// <summary>
    /// Default capacity; the constructor replaces it with _max.
    /// </summary>
    private int myMaxPlaylists = 20;

    private List<CPlaylist> myPlaylists;

    public CPlaylists (int _max)
    {
      myMaxPlaylists = _max;
      myPlaylists = new List<CPlaylist> ();
    }

    /// <summary>
    /// Refuses additions once Count reaches the limit; lowering MaxPlaylists doesn't remove
    /// playlists already held.
    /// </summary>
    public bool Append (CPlaylist _pl)
    {
      if (myPlaylists.Count < myMaxPlaylists)
      {
        myPlaylists.Add (_pl);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Only the upper bound is checked.
    /// </summary>
    public bool RemoveAt (int _pos)
    {
      if (_pos < myPlaylists.Count)
      {
        myPlaylists.RemoveAt (_pos);
        return true;
      }
      return false;
    }

    public void Remove (CPlaylist _pl)
    {
      myPlaylists.Remove (_pl);
    }

    public int Count ()
    {
      return myPlaylists.Count;
    }

    public CPlaylist playlistAt (int _pos)
    {
      if (_pos < myPlaylists.Count)
      {
        return myPlaylists [_pos];
      }
      return null;
    }

    /// <summary>
    /// Sorts the stored list in place by name, so after this call playlistAt and RemoveAt use the
    /// displayed order. The first line shows the short date and the item count in brackets, for
    /// example "[12]".
    /// </summary>
    public List<CListeDataItem> getDataList ()
    {
      List<CListeDataItem> n = new List<CListeDataItem> ();
      myPlaylists.Sort ();
      try
      {
        foreach (CPlaylist pl in myPlaylists)
        {
          CListeDataItem lcdi = new CListeDataItem ();
          lcdi.myText1 = pl.CreateDate.ToString ("d") + "  [" + pl.Count.ToString () + "]";
          lcdi.myText2 = pl.Name;
          lcdi.myIcon = iconPlaylist;
          n.Add (lcdi);
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString ());
      }
      return n;
    }

    /// <summary>
    /// Clears existing playlists first and handles only playlist elements under the current
    /// element. Each nested CPlaylist.readXML leaves the reader at its closing tag, so the loop
    /// goes on with the next sibling.
    /// </summary>
    public void readXML (System.Xml.XmlReader _xml)
    {
      CPlaylist lo = null;
      myPlaylists.Clear ();
      try
      {
        if (_xml.IsEmptyElement == false)
        {
          string lsECName = _xml.Name;

          while (_xml.Read ())
          {
            if (_xml.NodeType == System.Xml.XmlNodeType.EndElement && _xml.Name == lsECName)
            {
              break;
            }

            if (_xml.NodeType == System.Xml.XmlNodeType.Element)
            {
              string elementName = _xml.Name;

              // <playlist>
              if (elementName == "playlist")
              {
                lo = new CPlaylist (_xml.GetAttribute ("name"));
                DateTime ldt = new DateTime ();
                ldt = DateTime.Now;
                // A missing or unreadable date gives the current time, as assigned above.
                if (!DateTime.TryParse (_xml.GetAttribute ("date"), out ldt))
                  ldt = DateTime.Now;
                lo.CreateDate = ldt;
                // Playlists are added without the MaxPlaylists check, so a file can load more than
                // the limit.
                lo.readXML (_xml);
                myPlaylists.Add (lo);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString ());
      }
    }

    /// <summary>
    /// Writes no enclosing element, so the caller writes the one that readXML later expects the
    /// reader to sit on.
    /// </summary>
    public void writeXML (System.Xml.XmlWriter _xml)
    {
      try
      {
        foreach (CPlaylist pl in myPlaylists)
        {
          pl.writeXML (_xml);
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString ());
      }
    }

  }
}
