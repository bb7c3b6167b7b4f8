/*
 * Sends a push request to a relay as a form POST, in two overloads. One sends device, message and
 * badge count. The other also carries a numeric application identifier and targets a separate
 * endpoint. Both decode the reply with the system default encoding, treat any body containing "OK"
 * as success and log the reply. Any exception returns false, and the WebClient is disposed in
 * finally on every path.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using Dorrato.Util.Logger;

namespace Dorrato.Net
{
    public class ApnsSender
    {
        private const string DEF_PUSH_URL_OLD = "http://www.push-relay.example/PushNotification/AddPushNotification.aspx";
        private const string DEF_PUSH_URL = "http://www.push-relay.example/PushNotification/AddPushNotificationAppID.aspx";

        /// <summary>
        /// Posts to the endpoint without an application field. The badge count is formatted with
        /// the invariant culture, so it is not shaped by the local number settings.
        /// </summary>
        public bool AddPushNotification(string devID, string message, int badgeNum)
        {
            var wc = new WebClient();
            var postVal = new NameValueCollection();
            postVal.Add("device_id", devID);
            postVal.Add("message", message);
            postVal.Add("badge_number", string.Format(CultureInfo.InvariantCulture, "{0}", badgeNum));

            try
            {

                byte[] responseArray = wc.UploadValues(DEF_PUSH_URL_OLD , "POST", postVal);
                string retMsg = Encoding.Default.GetString(responseArray);
                if (retMsg.Contains("OK"))
                {
                    Log.Info(string.Format("AddPushNotification returns {0}", retMsg));
                    return true;
                }
                else
                {
                    Log.Info(string.Format("AddPushNotification returns {0}", retMsg));
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                wc.Dispose();
            }
        }

        /// <summary>
        /// The enum is sent as its underlying integer, so a member whose value is 3 is posted as
        /// app_id "3".
        /// </summary>
        public bool AddPushNotification(string devID, string message, int badgeNum, PNAppID.AppID appID)
        {
            var wc = new WebClient();
            var postVal = new NameValueCollection();
            postVal.Add("device_id", devID);
            postVal.Add("message", message);
            postVal.Add("badge_number", string.Format(CultureInfo.InvariantCulture, "{0}", badgeNum));
            postVal.Add("app_id", string.Format(CultureInfo.InstalledUICulture, "{0}", (int)appID));

            try
            {
                
                // Unlike the three-argument overload, this posts to the endpoint that receives
                // app_id.
                byte[] responseArray = wc.UploadValues(DEF_PUSH_URL, "POST", postVal);
                string retMsg = Encoding.Default.GetString(responseArray);
                if (retMsg.Contains("OK"))
                {
                    Log.Info(string.Format("AddPushNotification returns {0}", retMsg));
                    return true;
                }
                else
                {
                    Log.Info(string.Format("AddPushNotification returns {0}", retMsg));
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                wc.Dispose();
            }
        }
    }
}
