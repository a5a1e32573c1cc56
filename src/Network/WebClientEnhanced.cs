/*
 * Extends WebClient so that every request it creates gets the Timeout property value, applied in
 * GetWebRequest before the request is sent.
 */
using System;
using System.Net;

namespace Valrovio.Framework.Network
{
    public class WebClientEnhanced : WebClient
    {
        /// <summary>
        /// In milliseconds, so 100000 is 100 seconds.
        /// </summary>
        private int timeout = 100000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = this.timeout;
            return request;
        }

        public int Timeout
        {
            get
            {
                return this.timeout;
            }
            set
            {
                this.timeout = value;
            }
        }
    }
}
