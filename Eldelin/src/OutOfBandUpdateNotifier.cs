/*
 * Recognizes HTTP status 560 from a web service, given directly or taken from a WebException's
 * HTTP response. On 560 it logs a warning, raises UpdateScanRequired and returns true; any other
 * status, or a missing response, returns false.
 */
using System;
using System.Net;
using Base;

namespace Eldelin
{
    public static class OutOfBandUpdateNotifier
    {
        public static event Action UpdateScanRequired;

        public static bool Check(WebException we)
        {
            var response = we.Response as HttpWebResponse;

            return response != null && Check(response.StatusCode);
        }

        public static bool Check(HttpStatusCode statuscode)
        {
            // Copying the event to a local means an unsubscribe between the null check and the
            // call cannot leave it null.
            var handler = UpdateScanRequired;

            if (statuscode == (HttpStatusCode)560)
            {
                Log.WriteWarning("[base/updater] A Zalsabex web service said we are badly in need of update! (560)");
                if (handler != null)
                    handler();
                return true;
            }

            return false;
        }
    }
}
