/*
 * Builds a toast notification XML document from two text fields and posts it as UTF-8 to a
 * caller-supplied channel URL, with Windows Phone notification headers. Returns true once the body
 * is written and a response arrives. Any exception, including the WebException that an HTTP error
 * status raises, is logged and returns false.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Security;
using Dorrato.Util.Logger;

namespace Dorrato.Net
{
    public class Wp7PnSender
    {
        public enum NotificationType
        {
            Raw,
            Toast,
            Tokens
        };

        public bool AddPushNotification(String url, String message1, String message2)
        {

            try
            {

                string xmlMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<wp:Notification xmlns:wp=\"WPNotification\">" +
                       "<wp:Toast>" +
                            "<wp:Text1>" +
                            "{0}" +
                            "</wp:Text1>" +
                            "<wp:Text2>{1}</wp:Text2>" +
                       "</wp:Toast>" +
                    "</wp:Notification>";

                // Escaping turns characters such as < and & into entities, so message text cannot
                // break the XML. Braces inside the messages are inserted unchanged, because only
                // the template is parsed for placeholders.
                string toastMessage = string.Format(xmlMessage, SecurityElement.Escape(message1), SecurityElement.Escape(message2));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = "POST";
                request.Headers = new WebHeaderCollection();
                request.ContentType = "text/xml";
                request.Headers.Add("X-NotificationClass", "2");
                request.Headers.Add("X-WindowsPhone-Target", "toast");

                byte[] notificationMessage = new UTF8Encoding().GetBytes(toastMessage);
                // ContentLength is the UTF-8 byte count, which is larger than the string length
                // when the text has non-ASCII characters.
                request.ContentLength = notificationMessage.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(notificationMessage, 0, notificationMessage.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                String notificationStatus = response.Headers["X-NotificationStatus"];
                String subscriptionStatus = response.Headers["X-SubscriptionStatus"];
                String deviceConnectionStatus = response.Headers["X-DeviceConnectionStatus"];
                response.Close();

            }
            catch (Exception ex)
            {
                Log.Info(String.Format("Wp7PnSender: AddPushNotification ex {0}", ex.Message));
                return false;
            }
            return true;
        }
    }
}
