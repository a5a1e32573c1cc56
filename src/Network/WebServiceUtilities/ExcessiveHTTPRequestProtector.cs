using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace Valrovio.Framework.Network.WebServiceUtilities
{
    /// <summary>
    /// State cached for one key: when the first hit happened and how many hits have been counted
    /// since then.
    /// </summary>
    public class UniqueHit
    {
        /// <summary>
        /// Time of first hit in Universal Time
        /// </summary>
        public DateTime FirstHitUTC;

        /// <summary>
        /// Number of times this unique identifier has been attempted
        /// </summary>
        public int NumberOfHits;

        public UniqueHit()
        {
        }

        public UniqueHit(DateTime FirstHitUTC, int NumberOfHits)
        {
            this.FirstHitUTC = FirstHitUTC;
            this.NumberOfHits = NumberOfHits;
        }
    }

    /// <summary>
    /// A fixed-window request limiter that keeps its counters in the ASP.NET cache, so the counts
    /// are per application domain and are lost when it recycles.
    /// </summary>
    public class ExcessiveHTTPRequestProtector
    {
        //--Identifier for the cache for analyzing unique keys
        private const string KEY_IDENTIFIER = "UHT:";

        /// <summary>
        /// Block an IP address if it sends too many requests (specified by system constants).
        /// Call after BannedIPs are called via HttpHandlerFilter if WebServices request.  Could be used 
        /// on a web page to protect against excessive page requests as well if desired.
        /// </summary>
        /// <param name="httpcontext">HttpContext from the web application or service, no reference</param>
        /// <param name="PeriodSeconds">Number of seconds to allow a HTTP request to retry</param>
        /// <param name="MaxRequestsWithinPeriod">Maximum number of requests which can occur within the specified period</param>
        /// <param name="Key">Key to be identified with in the caching, key only good for the period specified</param>
        /// <returns>Returns true if too many requests have been made and this identifier should be blocked, false otherwise</returns>
        public static bool BlockExcessiveRequests(HttpContext httpcontext, int PeriodSeconds, int MaxRequestsWithinPeriod, string Key)
        {
            // The prefix keeps these entries apart from other cache items that share the same key
            // text.
            // The entry is read once, so it cannot expire between the check and its use.
            UniqueHit info = (UniqueHit)httpcontext.Cache[KEY_IDENTIFIER + Key];
            if (info == null)
            {
                UniqueHit firsthit = new UniqueHit(DateTime.UtcNow, 1);
                // The expiry is absolute from the first hit, so the window does not slide. For
                // example, with 60 seconds and a limit of 10, hits 1 to 10 pass, hit 11 is
                // blocked, and the counter resets 60 seconds after hit 1.
                httpcontext.Cache.Insert(KEY_IDENTIFIER + Key, firsthit, null, firsthit.FirstHitUTC.AddSeconds(PeriodSeconds), Cache.NoSlidingExpiration);
            }
            else
            {
                // The check and the count are made under a lock on the cached object, so
                // concurrent requests lose no increments and cannot pass the limit together.
                lock (info)
                {
                    // A blocked request is not counted, so blocking does not extend or grow the
                    // window.
                    if (info.NumberOfHits >= MaxRequestsWithinPeriod)
                    {
                        //--block out if this is passed
                        return true;
                    }

                    info.NumberOfHits++;
                }
            }

            return false;
        }


        /// <summary>
        /// Gets the Unique hit associated with the provided key at the moment> Will return null if key is not applicable
        /// </summary>
        /// <param name="httpcontext">HTTP Context state</param>
        /// <param name="Key">Key to identify state information</param>
        public static UniqueHit GetUniqueHitByKey(HttpContext httpcontext, string Key)
        {
            if (httpcontext.Cache[KEY_IDENTIFIER + Key] != null)
            {
                // This returns the live cached object, so changes made to it affect counting.
                return (UniqueHit)httpcontext.Cache[KEY_IDENTIFIER + Key];
            }

            return null;
        }

        /// <summary>
        /// Debugging only - reset all monitored request's counters, if key identifier exists on the cache
        /// </summary>
        /// <param name="httpcontext">HttpContext of website or webservice</param>
        /// <param name="Key">Key to identify unique request information</param>
        public static void ResetRequestsForUniqueRequest(HttpContext httpcontext, string Key)
        {
            if (httpcontext.Cache[KEY_IDENTIFIER + Key] != null)
            {
                // Removing the entry restarts counting at the next request.
                httpcontext.Cache.Remove(KEY_IDENTIFIER + Key);
            }
        }
    }
}
