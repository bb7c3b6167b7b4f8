/*
 * Posts a device identifier and a message as form fields to a fixed push relay endpoint and
 * reports whether the relay accepted them. The reply is decoded with the system default encoding
 * and counts as success if it contains "OK". Any exception during the upload returns false without
 * logging.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Dorrato.Util.Logger;

namespace Dorrato.Net
{
    public class AndroidPnSender
    {
        private const string DEF_PUSH_URL = "http://www.push-relay.example/PushNotification/AddPushNotificationAndroid.aspx";

        public bool AddPushNotification(string devID, string message)
        {
            var wc = new WebClient();
            var postVal = new NameValueCollection();
            postVal.Add("device_id", devID);
            postVal.Add("message", message);

            try
            {
                byte[] responseArray = wc.UploadValues(DEF_PUSH_URL, "POST", postVal);
                // The check is a substring match, so the reply need not be exactly "OK". Both
                // branches log the raw reply.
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
