/*
 * Sorts audio players alphabetically by the display name each one gets from the device list held
 * by this comparer, for use with IComparer-based sorting.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using hs_client_framework;

namespace hs_client_quad_upnp
{
    public class AudioPlayerComparer : IComparer<CAudioPlayer>
    {
        private CUPnPDeviceList myDeviceList;

        public AudioPlayerComparer()
        {
        }

        public AudioPlayerComparer(CUPnPDeviceList _dl)
        {
            myDeviceList = _dl;
        }

        #region IComparer<CAudioPlayer> Member

        /// <summary>
        /// A null player sorts before any non-null one, and two nulls are equal. Otherwise both
        /// names come from the list passed to the constructor, which stays null with the
        /// parameterless constructor.
        /// </summary>
        public int Compare(CAudioPlayer x, CAudioPlayer y)
        {
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }
                return -1;
            }
            if (y == null)
            {
                return 1;
            }
            return x.DisplayName(myDeviceList).CompareTo(y.DisplayName(myDeviceList));
        }

        #endregion
    }
}
