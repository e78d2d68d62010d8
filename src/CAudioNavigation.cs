/*
 * Navigates the folder tree of one UPnP media server as a stack of CAudioList pages: myAudioList
 * is the page shown and myStackList holds the pages above it, oldest first. run browses the root
 * and builds the first page. selectPos browses a chosen container, and loadContent pushes the
 * current page before creating the new one. goBack pops the last stacked page and goTop returns to
 * the first. Each page is filled from the server's shared mediaList, so a browse must store its
 * result there before loadContent runs. Play actions pass the fetched object and a start index to
 * CAudioPlayer.
 */
using System;
using System.Collections.Generic;
using hs_client_framework;

namespace hs_client_quad_upnp
{
  public class CAudioNavigation
  {
    #region DELEGATES
    public delegate void DelegateOnArchivChanged ();
    #endregion

    /// <summary>
    /// Raised by loadContent after each new page; selectPos stores the last callback passed to it.
    /// </summary>
    private DelegateOnArchivChanged onArchivChanged;
    internal UPnPMediaServer myMediaServer;
    private List<CAudioList> myStackList;

    // Alle AudioListen/Seiten
    private CAudioList myAudioList;
    /// <summary>
    /// Created on the first create call and returned by later ones; the constructor is public, so
    /// other instances can still be made.
    /// </summary>
    private static CAudioNavigation audioNavInstance;

    /// <summary>
    /// Set by loadSearchContent so that the next loadContent replaces the search page instead of
    /// stacking it; cleared by clearStackList, goTop and goBack.
    /// </summary>
    private bool mySearchFlag;


    public static CAudioNavigation create ()
    {
      if (audioNavInstance == null)
      {
        audioNavInstance = new CAudioNavigation ();
      }
      return audioNavInstance;
    }

    public CAudioNavigation ()
    {
    }

    /// <summary>
    /// Must run before methods that use myStackList, such as getArchivLevel and getParentObjectID,
    /// because the stack is created here. Browsing with null gives the root listing, which callTop
    /// then turns into the first page.
    /// </summary>
    public void run (UPnPMediaServer _server)
    {
      myMediaServer = _server;

      try
      {
        if (myMediaServer != null)
        {
          myMediaServer.mediaList = myMediaServer.myCDS.BrowseContainer (null);
          myStackList = new List<CAudioList> ();
          callTop ();
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// Clears each stacked page before removing it, so the removed pages hold no entries
    /// afterwards.
    /// </summary>
    private void clearStackList ()
    {
      mySearchFlag = false;
      try
      {
        if (myStackList != null)
        {
          while (myStackList.Count > 0)
          {
            myStackList [0].clear ();
            myStackList.RemoveAt (0);
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// Returns rows without numbering, or null before any page exists.
    /// </summary>
    public List<CListeDataItem> getArchivList ()
    {
      if (myAudioList != null)
      {
        return myAudioList.getCompleteList (false);
      }
      return null;
    }

    /// <summary>
    /// The page also moves its cursor to _line.
    /// </summary>
    public MediaObject getMediaObject (int _line)
    {
      if (myAudioList != null)
      {
        return myAudioList.getMediaObject (_line);
      }
      return null;
    }

    /// <summary>
    /// Discards the current page and the whole stack, then builds a page from whatever mediaList
    /// currently holds, with no parent object, so the page reports parent ID "0".
    /// </summary>
    public void callTop ()
    {
      try
      {
        if (myMediaServer != null)
        {
          if (myAudioList != null)
          {
            myAudioList.clear ();
            myAudioList = null;
          }
          clearStackList ();
          loadContent (myMediaServer, null);
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// Only containers open a new page; other positions do nothing. Each opened container adds one
    /// level to the stack.
    /// </summary>
    public void selectPos (int _pos, DelegateOnArchivChanged _onArchivChanged)
    {
      try
      {
        if (myAudioList != null)
        {
          MediaObject lo = myAudioList.getMediaObject (_pos);
          if (lo is MediaContainer)
          {
            myMediaServer.mediaList = myMediaServer.myCDS.BrowseContainer (lo);
            // A given callback is raised once below, so loadContent raises no stored one then.
            if (_onArchivChanged != null)
              onArchivChanged = null;
            loadContent (myMediaServer, lo);
            if (_onArchivChanged != null)
            {
              onArchivChanged = _onArchivChanged;
              onArchivChanged ();
            }
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    public int getTopPos ()
    {
      if (myAudioList != null)
      {
        return myAudioList.getTopPos ();
      }
      return 0;
    }


    public void setTopPos (int _topPos)
    {
      if (myAudioList != null)
      {
        myAudioList.setTopPos (_topPos);
      }
    }

    /// <summary>
    /// Number of stacked pages; 0 on the page that run or callTop built.
    /// </summary>
    public int getArchivLevel ()
    {
      return myStackList.Count;
    }

    /// <summary>
    /// The first stacked page becomes current again without a new browse. The callback fires even
    /// when the stack was empty and no page remains.
    /// </summary>
    public void goTop (DelegateOnArchivChanged _onArchivChanged)
    {
      mySearchFlag = false;
      try
      {
        if (myAudioList != null)
        {
          myAudioList.clear ();
          myAudioList = null;
        }
        if (myStackList != null && myStackList.Count > 0)
        {
          // The root level is taken out of the stack as current before clearStackList, which
          // clears every entry still in the stack.
          myAudioList = myStackList [0];
          myStackList.RemoveAt (0);
          clearStackList ();
        }
        if (_onArchivChanged != null)
        {
          _onArchivChanged ();
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// Example: stack [root, A] with B current leaves A current and the stack as [root]. With an
    /// empty stack the current page stays, and the callback still fires if a page exists.
    /// </summary>
    public void goBack (DelegateOnArchivChanged _onArchivChanged)
    {
      mySearchFlag = false;
      try
      {
        //  soll nur das letzt Element im Archiv geoeffnen bleiben
        if (myStackList != null && myStackList.Count > 0)
        {
          if (myAudioList != null)
          {
            myAudioList.clear ();
            myAudioList = null;
          }
          myAudioList = myStackList [myStackList.Count - 1];
          myStackList.RemoveAt (myStackList.Count - 1);
        }

        if (_onArchivChanged != null && myAudioList != null)
        {
          _onArchivChanged ();
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// Returns the parent ID of the page one level up, which is "0" when that page is the root page
    /// or when the stack is empty.
    /// </summary>
    public string getParentObjectID ()
    {

      if (myStackList.Count > 0)
      {
        return myStackList [myStackList.Count - 1].ParentObjectID;
      }
      else
      {
        return "0";
      }
    }

    public MediaObject getParentObject ()
    {

      if (myStackList.Count > 0)
      {
        return myStackList [myStackList.Count - 1].ParentObject;
      }

      return null;
    }

    /// <summary>
    /// Fetches the full object again by ID and starts playback from index 0.
    /// </summary>
    public void playDirect (int _pos)
    {
      try
      {
        if (myAudioList != null)
        {
          MediaObject lo = myAudioList.getItemByPos (_pos, false);
          if (lo != null)
          {
            lo = lo.MediaServer.myCDS.BrowseMediaObject (lo.ID);
            CAudioPlayer.setBase (lo, 0);
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// An item fetched again by ID is not played alone: its page's container becomes the base, and
    /// _pos selects the start index inside it. A container starts from index 0.
    /// </summary>
    public void playFromPosition (int _pos)
    {
      try
      {
        if (myAudioList != null)
        {
          MediaObject lo = myAudioList.getItemByPos (_pos, false);
          if (lo != null)
          {
            lo = lo.MediaServer.myCDS.BrowseMediaObject (lo.ID);
            if (lo is MediaItem)
            {
              CLog.logInfo ("PLAY FROM POSITION");
              // Replays the whole folder of the current level starting at _pos instead of the
              // single track.
              lo = lo.MediaServer.myCDS.BrowseMediaObject (myAudioList.ParentObjectID);
              CAudioPlayer.setBase (lo, _pos);
            }
            else
            {
              lo = lo.MediaServer.myCDS.BrowseMediaObject (lo.ID);
              CAudioPlayer.setBase (lo, 0);
            }
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// Hands the page's object over as it is, without fetching it again by ID.
    /// </summary>
    public void addToPlayList (int _pos)
    {
      try
      {
        if (myAudioList != null)
        {
          MediaObject lo = myAudioList.getItemByPos (_pos, false);
          if (lo != null)
          {
            CAudioPlayer.addToPlayList (lo);
          }
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// The current page is pushed unless it is a search page. The new page is filled from
    /// myMediaServer's mediaList.
    /// </summary>
    public void loadContent (UPnPMediaServer _server, MediaObject _mo)
    {
      try
      {
        if (myAudioList != null && mySearchFlag == false)
        {
          myStackList.Add (myAudioList);
        }
        myAudioList = new CAudioList (_mo);
        myAudioList.readContent (myMediaServer);

        if (onArchivChanged != null)
        {
          onArchivChanged ();
        }
      }
      catch (Exception e)
      {
        CLog.logError (e.ToString());
      }
    }

    /// <summary>
    /// The flag is set after loading, so the page that was current is still stacked and only this
    /// search page is kept out of the stack.
    /// </summary>
    public void loadSearchContent (UPnPMediaServer _server)
    {
      loadContent (_server, null);
      mySearchFlag = true;
    }

    /// <summary>
    /// Reflects the last getCompleteList call on the current page, and needs a current page to
    /// exist.
    /// </summary>
    public bool hasMediaItems ()
    {
      return myAudioList.HasMediaItems;
    }
  }

}
