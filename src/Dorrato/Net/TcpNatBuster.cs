/*
 * Registers an account's IP address and port for a service with a relay, using an HTTPS form POST.
 * The reply is decoded with the system default encoding and counts as success if it contains "OK"
 * anywhere. Negative replies and exceptions are logged and return false. The WebClient is disposed
 * on every path.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Dorrato.Util.Logger;

namespace Dorrato.Net
{
    public class TcpNatBuster
    {
        private const string DEF_INTRO_URL = "https://www.push-relay.example/Tcp/RegisterWS.aspx";
        private const string DEF_MATCH_URL = "https://www.push-relay.example/Tcp/MatchWS.aspx";

        /// <summary>
        /// The method is static and opens its own WebClient, so calls share no state. The ip and
        /// port strings are posted exactly as given.
        /// </summary>
        public static bool Register(string email, string password, string service_id, string ip, string port)
        {
            var wc = new WebClient();
            var postVal = new NameValueCollection();
            postVal.Add("email", email);
            postVal.Add("password", password);
            postVal.Add("service_id", service_id);
            postVal.Add("ip", ip);
            postVal.Add("port", port);
  
            try
            {

                byte[] responseArray = wc.UploadValues(DEF_INTRO_URL, "POST", postVal);
                string retMsg = Encoding.Default.GetString(responseArray);
                if (retMsg.Contains("OK"))
                {
                    Log.Info(string.Format("Register returns {0}", retMsg));
                    return true;
                }
                else
                {
                    Log.Info(string.Format("Register returns {0}", retMsg));
                    return false;
                }

            }
            catch (Exception ex)
            {
                Log.Info(string.Format("Register exception {0}",ex.Message));
                return false;
            }
            finally
            {
                wc.Dispose();
            }
        }


    }
}
