// Stand-in for the web services the library posts to (push relay, TCP relay, P2P introducer,
// Windows Phone push service) and for Bonjour's download: one HttpListener that the callers reach
// as their HTTP proxy (http_proxy), so the URLs in the code stay as they are. The push relay's host
// is reached directly (stubs/hosts, no_proxy): on port 80, and on 443 over HTTPS with the certificate
// that stubs/run makes; the TCP relay takes a password over HTTPS only.
// Usage: WebStandIn.exe PORT BONJOUR_SETUP_EXE
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Dorrato.Net;

namespace WebStandIn
{
    class Program
    {
        private static readonly Dictionary<string, NameValueCollection> tcpRegistrations = new Dictionary<string, NameValueCollection>();
        private static readonly Dictionary<string, NameValueCollection> introducerRegistrations = new Dictionary<string, NameValueCollection>();
        private static string bonjourSetup;

        static void Main(string[] args)
        {
            bonjourSetup = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Prefixes.Add("http://*:80/");
            listener.Prefixes.Add("https://*:443/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            Console.WriteLine("{0} {1}", request.HttpMethod, request.Url);
            if (request.HttpMethod == "GET" && path.EndsWith("/BonjourPSSetup.exe"))
            {
                byte[] setup = File.ReadAllBytes(bonjourSetup);
                response.OutputStream.Write(setup, 0, setup.Length);
                return;
            }

            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (request.Headers["X-WindowsPhone-Target"] == "toast")
            {
                Toast(request, body, response);
                return;
            }

            NameValueCollection form = HttpUtility.ParseQueryString(body);
            string answer;
            switch (path)
            {
                case "/PushNotification/AddPushNotification.aspx":
                    answer = Check(form, "device_id", "message", "badge_number") ?? Numbers(form, "badge_number");
                    break;
                case "/PushNotification/AddPushNotificationAppID.aspx":
                    answer = Check(form, "device_id", "message", "badge_number", "app_id") ?? Numbers(form, "badge_number", "app_id");
                    if (answer == null && !Enum.IsDefined(typeof(PNAppID.AppID), Int32.Parse(form["app_id"])))
                        answer = "Failed: unknown app_id " + form["app_id"];
                    break;
                case "/PushNotification/AddPushNotificationAndroid.aspx":
                    answer = Check(form, "device_id", "message");
                    break;
                case "/Tcp/RegisterWS.aspx":
                    answer = request.IsSecureConnection ? Check(form, "email", "password", "service_id", "ip", "port") ?? Numbers(form, "port")
                                                        : "Failed: the password needs HTTPS";
                    if (answer == null)
                        tcpRegistrations[form["email"] + "|" + form["service_id"]] = form;
                    break;
                case "/P2P/IntroducerWS.aspx":
                    answer = Check(form, "access_id", "service_id");
                    if (answer == null)
                        introducerRegistrations[form["access_id"] + "|" + form["service_id"] + "|" + form["is_server"] + "|" + form["host_ip"]] = form;
                    break;
                case "/P2P/MatchWS.aspx":
                    answer = Check(form, "access_id", "service_id") ?? "OK\n" + Match(form);
                    break;
                default:
                    response.StatusCode = 404;
                    return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer ?? "OK");
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The failure answer for the first field that is missing or empty, or null.
        /// </summary>
        private static string Check(NameValueCollection form, params string[] fields)
        {
            string missing = fields.FirstOrDefault(f => String.IsNullOrEmpty(form[f]));
            return missing == null ? null : "Failed: " + missing + " is missing";
        }

        private static string Numbers(NameValueCollection form, params string[] fields)
        {
            int n;
            string bad = fields.FirstOrDefault(f => !Int32.TryParse(form[f], out n));
            return bad == null ? null : "Failed: " + bad + " is not a number";
        }

        /// <summary>
        /// Each registration of the same access_id and service_id on the other side.
        /// </summary>
        private static string Match(NameValueCollection form)
        {
            var peers = introducerRegistrations.Values.Where(r => r["access_id"] == form["access_id"] &&
                                                                 r["service_id"] == form["service_id"] &&
                                                                 r["is_server"] != form["is_server"]);
            return new XElement("Result", peers.Select(r => new XElement("Introducer",
                new XAttribute("gateway_ip", r["mapped_ip"] ?? ""),
                new XAttribute("mapped_port", r["mapped_port"] ?? "")))).ToString(SaveOptions.DisableFormatting);
        }

        private static void Toast(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            XNamespace wp = "WPNotification";
            XElement toast = null;
            try
            {
                XElement root = XDocument.Parse(body).Root;
                toast = root.Name == wp + "Notification" ? root.Element(wp + "Toast") : null;
            }
            catch (System.Xml.XmlException)
            {
            }
            // Only X-NotificationClass 2, immediate toast delivery, passes here. The Microsoft
            // Push Notification Service also accepts 12 and 22, its delayed toast classes, so a
            // sender using those would get 400 from this handler but not from the real service.
            if (request.Headers["X-NotificationClass"] != "2" || !(request.ContentType ?? "").StartsWith("text/xml") ||
                toast == null || toast.Element(wp + "Text1") == null || toast.Element(wp + "Text2") == null)
            {
                response.StatusCode = 400;
                return;
            }
            response.Headers["X-NotificationStatus"] = "Received";
            response.Headers["X-SubscriptionStatus"] = "Active";
            response.Headers["X-DeviceConnectionStatus"] = "Connected";
        }
    }
}
