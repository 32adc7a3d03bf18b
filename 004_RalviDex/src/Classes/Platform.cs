/*
 * Reports whether the ClientWebSocket type can be resolved and caches the outcome in _net45 as 1
 * or -1, where 0 means not yet checked.
 */
using System;

namespace RalviDex.Classes
{
    public static class Platform
    {
        static int _net45;
        public static bool IsNet45OrNewer
        {
            get
            {
                if (_net45 == 0)
                  _net45 = (Type.GetType("System.Net.WebSockets.ClientWebSocket") != null) ? 1 : -1;

                return _net45 == 1;
            }
        }
    }
}
