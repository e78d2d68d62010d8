/*
 * Holds one page of media objects from a UPnP media server and keeps a cursor (songPos) into it
 * for playback order, plus a separate scroll position (topPos) for display. Entries arrive through
 * readContent, which copies the server's mediaList, or through appendMediaObject, which browses
 * containers and items via the server's content directory and reports each addition through the
 * onUpdateSongList callback. getFirstSong, getNextSong and getPrevSong move the cursor in order or
 * at random and mark the returned object as played. getCompleteList turns the entries into display
 * rows using the static icon strings and path, which callers set before use. clear sets songList
 * to null.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using hs_client_framework;

namespace hs_client_quad_upnp
{
  public class CAudioList
  {
    /// <summary>
    /// Receives an index in songList after each addition made by appendMediaObject; it can only be
    /// set, through onUpdateSongList.
    /// </summary>
    private DelegateOnUpdateSongList    myOnUpdateSongList;

    /// <summary>
    /// Icon strings shared by all instances; getCompleteList picks one per row from the object's
    /// class name and playback state.
    /// </summary>
    public static string  iconContainer;
    public static string  iconAudioItem;
    public static string  iconPlaylist;
    public static string  iconAlbum;
    public static string  iconArtist;
    public static string  iconPlaying;
    public static string  iconPaused;
    public static string  iconDocument;

    /// <summary>
    /// Shown as the first text line of rows that have no artist.
    /// </summary>
    public static string  path;
    public static string  playingID = "";
    public static bool    paused = false;

    public DelegateOnUpdateSongList onUpdateSongList
    {
      set { myOnUpdateSongList = value; }
    }


    private List<MediaObject> songList;
    /// <summary>
    /// Cursor into songList, -1 meaning no current entry; the song getters, getItemByPos,
    /// getMediaObject and setAktPos move it, and getNextSong resets it to -1 when nothing follows.
    /// </summary>
    private int songPos = -1;
    /// <summary>
    /// First visible row, kept apart from songPos; getTopPos reports 0 whenever it is out of range
    /// for the current list.
    /// </summary>
    private int topPos;
    /// <summary>
    /// Stays "0" when the page is built without a parent object.
    /// </summary>
    private string myParentObjectID = "0";
    private System.Random myRandom;
    private MediaObject myParentObject;
    /// <summary>
    /// Recomputed on every getCompleteList call.
    /// </summary>
    private bool myHasMediaItems;

    public string ParentObjectID
    {
      get { return myParentObjectID; }
    }

    public MediaObject ParentObject
    {
      get { return myParentObject; }
    }
    public bool HasMediaItems
    {
      get { return myHasMediaItems; }
    }


    /// <summary>
    /// A null parent gives the parent ID "0"; otherwise the page takes the object's ID.
    /// </summary>
    public CAudioList (MediaObject _mo)
    {
      songList = new List<MediaObject> ();
      myRandom = new System.Random ();
      myParentObject = _mo;

      if (_mo == null)
      {
        myParentObjectID = "0";
      }
      else
      {
        myParentObjectID = _mo.ID;
      }
    }

    public int getSize ()
    {
      return songList.Count;
    }

    /// <summary>
    /// With shuffle, Random.Next excludes its upper bound, so Count 5 picks an index from 0 to 4.
    /// An empty list returns null and leaves songPos unchanged.
    /// </summary>
    public MediaObject getFirstSong (bool _shuffle)
    {
      MediaObject lo = null;
      try
      {
        if (songList != null && songList.Count > 0)
        {
          if (_shuffle)
          {
            int li = myRandom.Next (0, songList.Count);
            songPos = li;
            lo = songList [songPos];
          }
          else
          {
            songPos = 0;
            lo = songList [songPos];
          }
        }
        if (lo != null)
        {
          lo.hasPlayed = true;
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }

      return lo;
    }

    /// <summary>
    /// In order, the cursor advances only while it is between 0 and Count-2. Example: Count 3,
    /// songPos 2 returns null and sets songPos to -1, as does any call with songPos -1.
    /// </summary>
    public MediaObject getNextSong (bool _shuffle)
    {
      MediaObject lo = null;
      try
      {
        if (songList != null)
        {
          if (_shuffle)
          {
            // Anzahl ungespielter Titel ermitteln 
            int hasNotPlayedCount = 0;
            foreach (MediaObject ito in songList)
            {
              if (!ito.hasPlayed)
              {
                hasNotPlayedCount++;
              }
            }
            // Zufaellig einen noch nicht gespielten Titel waehlen
            while (hasNotPlayedCount > 0)
            {
              int li = myRandom.Next (0, songList.Count);
              if (!songList [li].hasPlayed)
              {
                songPos = li;
                lo = songList [songPos];
                break;
              }
            }
          }
          else
          {
            if (songPos >= 0 && songPos < (songList.Count - 1))
            {
              songPos++;
              lo = songList [songPos];
            }
          }
        }

        if (lo != null)
        {
          lo.hasPlayed = true;
        }
        else
        {
          songPos = -1;
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
      return lo;
    }

    /// <summary>
    /// Steps back one but stops at 0, so at index 0 the first entry is returned again; with songPos
    /// -1 the result is null.
    /// </summary>
    public MediaObject getPrevSong ()
    {
      MediaObject lmo = null;
      try
      {
        if (songList != null && songList.Count > 0)
        {
          if (songPos > 0)
          {
            songPos--;
          }
          if (songPos >= 0)
          {
            lmo = songList [songPos];
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }

      if (lmo != null)
      {
        lmo.hasPlayed = true;
      }
      return lmo;
    }

    /// <summary>
    /// Reports 0 for a cursor out of range, so 0 alone doesn't show whether an entry is current;
    /// getAktSong returns null in that case.
    /// </summary>
    public int getAktPos ()
    {
      if (songList != null && songPos >= 0 && songPos < songList.Count)
      {
        return songPos;
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Out-of-range positions are ignored and the cursor keeps its value.
    /// </summary>
    public void setAktPos (int _aktPos)
    {
      if (songList != null && _aktPos >= 0 && _aktPos < songList.Count)
      {
        songPos = _aktPos;
      }
    }


    public int getTopPos ()
    {
      if (songList != null && topPos >= 0 && topPos < songList.Count)
      {
        return topPos;
      }
      else
      {
        return 0;
      }
    }

    public void setTopPos (int _topPos)
    {
      if (songList != null && _topPos >= 0 && _topPos < songList.Count)
      {
        topPos = _topPos;
      }
    }


    public MediaObject getAktSong ()
    {
      MediaObject lo = null;
      if (songList != null && songPos >= 0 && songPos < songList.Count)
      {
        lo = songList [songPos];
      }
      return lo;
    }

    /// <summary>
    /// Only the upper bound of _pos is checked. On success the cursor moves to _pos; with _dirOnly
    /// true a non-directory entry gives null and the cursor stays.
    /// </summary>
    public MediaObject getItemByPos (int _pos, bool _dirOnly)
    {
      if (songList != null)
      {
        if (_pos < songList.Count)
        {
          if (_dirOnly == false || songList [_pos].myIsDir == true)
          {
            songPos = _pos;
            return songList [_pos];
          }
        }
      }
      return null;
    }


    /// <summary>
    /// Casts every entry to MediaItem, so any container in the list raises InvalidCastException. A
    /// miss also resets songPos to -1.
    /// </summary>
    public bool hasURI (string _uri)
    {
      foreach (MediaObject lo in songList)
      {
        if (((MediaItem) lo).URI () == _uri)
        {
          return true;
        }
      }
      songPos = -1;
      return false;
    }

    /// <summary>
    /// Returns the first index whose URI matches, or -1; the same MediaItem cast applies to each
    /// entry visited.
    /// </summary>
    public int getPosition (string _uri)
    {
      for (int li = 0; li < songList.Count; li++)
      {
        if (((MediaItem)songList [li]).URI () == _uri)
        {
          return li;
        }
      }
      return -1;
    }

    /// <summary>
    /// Like getItemByPos without the directory filter; a valid position also becomes the cursor.
    /// </summary>
    public MediaObject getMediaObject (int _pos)
    {
      if (songList != null)
      {
        if (_pos < songList.Count)
        {
          songPos = _pos;
          return songList [_pos];
        }
      }
      return null;
    }

    /// <summary>
    /// The icon comes from the last dot-separated segment of ClassName; for example
    /// "object.item.audioItem.musicTrack" yields "musicTrack". myHasMediaItems starts false and
    /// turns true on the first MediaItem.
    /// </summary>
    public List<CListeDataItem> getCompleteList (bool _showNumber)
    {
      myHasMediaItems = false;
      List<CListeDataItem> dataList = new List<CListeDataItem> ();
      try
      {
        if (songList != null)
        {
          MediaObject lo = null;
          for (int li = 0; li < songList.Count; li++)
          {
            lo = songList [li];
            CListeDataItem lcdi = new CListeDataItem ();
            switch (lo.ClassName.Substring (lo.ClassName.LastIndexOf ('.') + 1))
            {

              case "musicAlbum":
                {
                  lcdi.myIcon = iconAlbum;
                }
                break;
              case "musicArtist":
                {
                  lcdi.myIcon = iconArtist;
                }
                break;
              case "musicTrack":
                {
                  lcdi.myIcon = iconAudioItem;
                }
                break;
              case "container":
                {
                  lcdi.myIcon = iconContainer;
                }
                break;
              default:
                {
                  lcdi.myIcon = iconDocument;
                }
                break;
            }
            // Every entry after the first loses its pseudo flag, so only index 0 can render as a
            // "play all" row.
            if (li > 0)
            {
              lo.isPseudo = false;
            }
            // Items with an artist get "Artist - Album" and their title, numbered from 1 when
            // _showNumber is set (index 2 gives "3 - Title"). The switch icon is then replaced:
            // iconPlaying for the cursor row when numbering, otherwise iconAudioItem.
            if (lo is MediaItem)
            {
              myHasMediaItems = true;
              if (((MediaItem) lo).Artist != "")
              {
                lcdi.myText1 = ((MediaItem) lo).Artist + " - " + ((MediaItem) lo).Album;
                if (_showNumber == true)
                {
                  lcdi.myText2 = (li + 1).ToString () + " - " + lo.Title;
                }
                else
                {
                  lcdi.myText2 = lo.Title;
                }
                if (li == songPos && _showNumber == true)
                {
                  lcdi.myIcon = iconPlaying;
                }
                else
                {
                  lcdi.myIcon = iconAudioItem;
                }
              }
              else
              {
                lcdi.myText1 = path;
                lcdi.myText2 = lo.Title;
              }
            }
            else if (lo.isPseudo)
            {
              lcdi.myText1 = path;
              lcdi.myText2 = "Alles von \"" + lo.Title + "\" abspielen";
              lcdi.myIcon = iconAudioItem;
            }
            else
            {
              lcdi.myText1 = path;
              lcdi.myText2 = lo.Title;
            }
            dataList.Add (lcdi);
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
      return dataList;
    }

    /// <summary>
    /// Removes entries one by one, then sets songList and the random generator to null and resets
    /// the cursor. The null-checking getters afterwards return null or 0, and getCompleteList
    /// returns an empty list.
    /// </summary>
    public void clear ()
    {
      try
      {
        if (songList != null)
        {
          while (songList.Count > 0)
          {
            MediaObject lo = songList [0];
            songList.RemoveAt (0);
          }
          songList = null;
          songPos = -1;
        }
        myRandom = null;
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// Unlike clear, keeps the list object, so the page can be filled again.
    /// </summary>
    public void clearSongList ()
    {
      songList.Clear ();
      songPos = -1;
    }

    /// <summary>
    /// Moves the cursor down when an entry before it is removed, so it keeps pointing at the same
    /// object. Example: songPos 4 with index 1 removed gives songPos 3.
    /// </summary>
    public void removeAt (int _idx)
    {
      if (songPos > _idx)
      {
        songPos--;
      }
      songList.RemoveAt (_idx);
    }
    /// <summary>
    /// Appends, without clearing, every object in the server's mediaList, which the caller fills by
    /// browsing beforehand.
    /// </summary>
    public void readContent (UPnPMediaServer _ms)
    {
      foreach (MediaObject lo in _ms.mediaList)
      {
        songList.Add (lo);
      }
    }

    public void appendMediaObject (MediaObject _mo)
    {
      appendMediaObject (_mo, 100);
    }

    /// <summary>
    /// A container is browsed, its listing is stored in the server's mediaList, and each MediaItem
    /// child is fetched in full by ID before it is added. Non-item children are skipped. A single
    /// item is fetched and added the same way.
    /// </summary>
    public void appendMediaObject (MediaObject _mo, int _count)
    {
      MediaItem li = null;
      if (_mo is MediaContainer)
      {
        _mo.MediaServer.mediaList = _mo.MediaServer.myCDS.BrowseContainer (_mo);
        foreach (MediaObject lo in _mo.MediaServer.mediaList)
        {
          if (lo is MediaItem)
          {
            // An item is added only when _count is 0 or fewer than 100 entries are held; for
            // example, with 100 held and _count 50, nothing more is added.
            if (_count == 0 || songList.Count < 100)
            {
              li = (MediaItem) _mo.MediaServer.myCDS.BrowseMediaObject (lo.ID);
              songList.Add (li);
              if (myOnUpdateSongList != null)
              {
                myOnUpdateSongList (songList.Count - 1);
              }
            }
          }
          // Raised with 0 once per browsed child, item or not, after any per-item callback.
          if (myOnUpdateSongList != null)
          {
            myOnUpdateSongList (0);
          }
        }
      }
      else if (_mo is MediaItem)
      {
        if (_count == 0 || songList.Count < 100)
        {
          li = (MediaItem) _mo.MediaServer.myCDS.BrowseMediaObject (_mo.ID);
          songList.Add (li);
          if (myOnUpdateSongList != null)
          {
            myOnUpdateSongList (songList.Count - 1);
          }
        }
      }
      // Only logs; nothing is removed when the list is longer than _count.
      if (_count > 0 && songList.Count > _count)
      {
        CLog.logInfo ("UPnP appendMediaObject: MAX 100");
      }
    }

    /// <summary>
    /// Casts every entry to MediaItem. CPlaylist.Append refuses items past 100, and its result
    /// isn't checked, so entries beyond that are left out.
    /// </summary>
    public CPlaylist createPlaylist (string _name)
    {
      CPlaylist cpl = new CPlaylist (_name);
      CPlaylistItem cpi = null;
      foreach (MediaItem mi in songList)
      {
        cpi = new CPlaylistItem (mi.MediaServer.UDN, mi.Artist, mi.Album, mi.Title);
        cpl.Append (cpi);
      }
      return cpl;
    }

    // -------- METHODS for Playlistloading & writing from/to XMLFile ------------

    public void writeToXML (XmlWriter _xml)
    {
      foreach (MediaItem mi in songList)
      {
        CLog.logInfo ("UPnP: WritePlayList " + mi.Title);
        mi.WriteToXML (_xml);
      }
    }

    public void loadFromXML (XmlReader _xml)
    {

    }

    // --------------------------------------------------------------------------
  }
}
