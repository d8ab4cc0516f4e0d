/*
 * Exchanges checks with a loyalty server as JSON over HTTP. Precheck and PaymentTry send a check
 * with PUT to the server URL and return the server's reply as a new RawCheck. Confirm only puts a
 * check into Storage; SendConfirmCheck sends it later and removes it from Storage once the PUT
 * succeeds. These calls build a fresh WebClient with a Basic Authorization header taken from
 * settings. RefreshTree instead uses a cookie-keeping WebClientEx that Login creates and
 * BackWebClient caches. When a failed request carries a response body, that body becomes the
 * message of the exception thrown to callers; SendConfirmCheck returns false instead.
 */
using Resto.Front.Api.CydeVel.LoyaClasses;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Sockets;

namespace Resto.Front.Api.CydeVel
{
    /// <summary>
    /// Check line sent inside RawCheck.items. Amounts are strings; Precheck parses total, accepting
    /// either ',' or '.' as the decimal mark, so each item sent through it needs a non-null total.
    /// </summary>
    public class Item
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string sku { get; set; }
        public decimal? quantity { get; set; }
        public string price { get; set; }

        public string minTotal { get; set; }

        public string total { get; set; }
        public string weight { get; set; }
        public RawItemAward awards { get; set; }
        public RawCheckUserdAwards usedAwards { get; set; }
        public List<Result> results { get; set; }
    }

    /// <summary>
    /// WebClient that keeps one CookieContainer for all its requests, so cookies set by the login
    /// response are sent again on later back-server calls made with the same instance.
    /// </summary>
    public class WebClientEx : WebClient
    {

        /// <summary>
        /// The instance created here is replaced by the one passed to the constructor; the setter
        /// changes the container used by later requests.
        /// </summary>
        private CookieContainer container = new CookieContainer();

        public WebClientEx(CookieContainer container)
        {
            this.container = container;
        }

        public CookieContainer CookieContainer
        {
            get { return container; }
            set { container = value; }
        }

        /// <summary>
        /// Only HTTP requests can carry cookies, so any other request type is returned unchanged.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest r = base.GetWebRequest(address);
            var request = r as HttpWebRequest;
            if (request != null)
            {
                request.CookieContainer = container;
            }
            return r;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            WebResponse response = base.GetWebResponse(request, result);
            ReadCookies(response);
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            ReadCookies(response);
            return response;
        }

        /// <summary>
        /// Copies the cookies of each HTTP response into the shared container; responses of other
        /// types add nothing.
        /// </summary>
        private void ReadCookies(WebResponse r)
        {
            var response = r as HttpWebResponse;
            if (response != null)
            {
                CookieCollection cookies = response.Cookies;
                container.Add(cookies);
            }
        }
    }

    public static class Loya
    {
        /// <summary>
        /// Null until the first BackWebClient access. Login failures and an "Authentication failed"
        /// reply in RefreshTree reset it to null, so the next access logs in again.
        /// </summary>
        private static WebClientEx _backWebClient;
        /// <summary>
        /// Lazily logs in on first use. Login returns null on failure, so the access throws and the
        /// next access retries.
        /// </summary>
        private static WebClientEx BackWebClient
        {
            get
            {
                if (_backWebClient == null)
                    _backWebClient = Login() ?? throw new Exception("Login failed");
                return _backWebClient;
            }
        }

        /// <summary>
        /// Read once, when the class is first used; later changes to these settings are not seen
        /// until the plugin reloads.
        /// </summary>
        private static string merchantId = Properties.Settings.Default.merchantId;
        private static string pos = Properties.Settings.Default.pos;
        private static string server = Properties.Settings.Default.server;
        private static string back_server = Properties.Settings.Default.back_server;
        public static string HashCode(string str)
        {
            try
            {
                return str;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the apikey, email and password from settings to the login endpoint and returns the
        /// client, whose container now holds the session cookies. Every failure is logged and gives
        /// null, which the BackWebClient getter turns into an exception.
        /// </summary>
        private static WebClientEx Login()
        {
            try
            {
                WebClientEx client = new WebClientEx(new CookieContainer());
                var request = new LoyaLogin();
                request.apikey = Properties.Settings.Default.apikey;
                request.email = Properties.Settings.Default.email;
                request.password = Properties.Settings.Default.password;
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Accept", "application/json");
                client.Encoding = Encoding.UTF8;
                var reqjson = JsonConvert.SerializeObject(request);
                // UploadString without a method argument sends a POST; the response text is only
                // logged, and success is judged solely by the absence of an exception.
                var response = client.UploadString(String.Format("{0}/api/1.x/login", Loya.back_server), reqjson);
                PluginContext.Log.Info(response);
                return client;
            }
            catch (WebException e)
            {
                PluginContext.Log.Info(e.ToString());
                // An HTTP error status carries a response whose body is logged; a failure with no
                // response, such as a timeout, has none, and both cases return null.
                var data = e.Response?.GetResponseStream();
                if (data != null)
                {
                    var message = new StreamReader(data).ReadToEnd();
                    PluginContext.Log.Info(message);
                    _backWebClient = null;
                    return null;
                }
                else
                {
                    _backWebClient = null;
                    return null;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                _backWebClient = null;
                return null;
            }
        }

        /// <summary>
        /// UTF-8 bytes turned into Base64, e.g. "ab" gives "YWI=". A null input throws from
        /// GetBytes.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }



        /// <summary>
        /// Builds the check from loose values, with chType fixed at 1 and the local time formatted
        /// as "yyyy-MM-dd HH:mm:ss", then PUTs it to the precheck endpoint and returns the server's
        /// version of the check.
        /// </summary>
        public static RawCheck Precheck(string id, string number, string card, string phone, List<Item> check)
        {
            // Each item total is parsed after turning both ',' and '.' into the current culture's
            // separator, so "1,5" and "1.5" both read as 1.5. The sum is formatted with "0.##" and
            // any comma is replaced by '.', for example 12.5 + 3 becomes "15.5". A null list gives
            // "0.0". A null item total throws.
            var rawCheck = new RawCheck
            {
                id = id,
                merchantId = merchantId,
                number = number,
                pos = pos,
                cardNumber = card,
                phoneNumber = phone,
                chType = 1,
                total = check?.Sum(a => decimal.Parse(a.total.Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))).ToString("0.##").Replace(",", ".") ?? "0.0",
                items = check,
                date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // "0.##" formats a zero sum as "0", so the zero case is reset to "0.0" here.
            if (rawCheck.total == "0") rawCheck.total = "0.0";
            // Serialized without NullValueHandling, so null properties are sent as JSON nulls,
            // unlike PaymentTry and SendConfirmCheck.
            var json = JsonConvert.SerializeObject(rawCheck);

            try
            {
                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Accept", "application/json");
                // The header value is Base64 of three colon-separated parts: email, the password
                // string in lower case, and apikey.
                client.Headers.Add("Authorization", "Basic " + Base64Encode(Properties.Settings.Default.email + ":" + Loya.HashCode(Properties.Settings.Default.password).ToLower() + ":" + Properties.Settings.Default.apikey));

                var url = String.Format("{0}/api/1.x/precheck", Loya.server);
                PluginContext.Log.InfoFormat("PUT {0}\r\n{1}", url, json);
                var response = client.UploadString(url, "PUT", json);
                PluginContext.Log.Info(response);
                return JsonConvert.DeserializeObject<RawCheck>(response);
            }
            catch (WebException e)
            {
                PluginContext.Log.Info(e.ToString());
                // When the server answers with an error status, its body text becomes the message
                // of a plain Exception. Without a response, the original WebException is rethrown.
                // Neither is caught again by the next catch clause, since it only sees exceptions
                // from the try block.
                var data = e.Response?.GetResponseStream();
                if (data != null)
                {
                    var message = new StreamReader(data).ReadToEnd();
                    PluginContext.Log.Info(message);
                    throw new Exception(message);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                // Catches failures other than web errors, such as a reply that cannot be
                // deserialized into RawCheck; they are logged and rethrown unchanged.
                PluginContext.Log.Info(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sends an already built check unchanged to the same precheck endpoint, with the same
        /// headers and error handling as the overload above.
        /// </summary>
        internal static RawCheck Precheck(RawCheck rawCheck)
        {
            var json = JsonConvert.SerializeObject(rawCheck);

            try
            {
                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Accept", "application/json");
                client.Headers.Add("Authorization", "Basic " + Loya.Base64Encode(Properties.Settings.Default.email + ":" + Loya.HashCode(Properties.Settings.Default.password).ToLower() + ":" + Properties.Settings.Default.apikey));

                var url = String.Format("{0}/api/1.x/precheck", Loya.server);
                PluginContext.Log.InfoFormat("PUT {0}\r\n{1}", url, json);
                var response = client.UploadString(url, "PUT", json);
                PluginContext.Log.Info(response);
                return JsonConvert.DeserializeObject<RawCheck>(response);
            }
            catch (WebException e)
            {
                PluginContext.Log.Info(e.ToString());
                var data = e.Response?.GetResponseStream();
                if (data != null)
                {
                    var message = new StreamReader(data).ReadToEnd();
                    PluginContext.Log.Info(message);
                    throw new Exception(message);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                throw;
            }
        }

        public static RawCheck PaymentTry(RawCheck rawcheck)
        {
            // NullValueHandling.Ignore leaves null properties out of the JSON entirely instead of
            // sending them as null.
            var json = JsonConvert.SerializeObject(rawcheck, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            try
            {
                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Accept", "application/json");
                client.Headers.Add("Authorization", "Basic " + Base64Encode(Properties.Settings.Default.email + ":" + Loya.HashCode(Properties.Settings.Default.password).ToLower() + ":" + Properties.Settings.Default.apikey));

                var url = String.Format("{0}/api/1.x/paymenttry", Loya.server);
                PluginContext.Log.InfoFormat("PUT {0}\r\n{1}", url, json);
                var response = client.UploadString(url, "PUT", json);
                PluginContext.Log.Info("Response: " + response);
                return JsonConvert.DeserializeObject<RawCheck>(response);
            }
            catch (WebException e)
            {
                PluginContext.Log.Info(e.ToString());
                var data = e.Response?.GetResponseStream();
                if (data != null)
                {
                    var message = new StreamReader(data).ReadToEnd();
                    PluginContext.Log.Info(message);
                    throw new Exception(message);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Does not contact the server. The check is only appended to the stored queue on disk, and
        /// the sending is left to SendConfirmCheck.
        /// </summary>
        public static void Confirm(RawCheck rawcheck)
        {
            Storage.AddConfirmCheque(rawcheck);
        }


        /// <summary>
        /// Sends one queued check to the confirmation endpoint. It returns true after the PUT
        /// succeeds and the check is dropped from Storage. On any failure it returns false and
        /// leaves the check stored, so the call can be repeated with the same check.
        /// </summary>
        public static bool SendConfirmCheck(RawCheck rawCheck)
        {
            try
            {
                var json = JsonConvert.SerializeObject(rawCheck, Formatting.None, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Accept", "application/json");
                client.Headers.Add("Authorization", "Basic " + Base64Encode(Properties.Settings.Default.email + ":" + Loya.HashCode(Properties.Settings.Default.password).ToLower() + ":" + Properties.Settings.Default.apikey));

                var url = String.Format("{0}/api/1.x/checkconfirm", Loya.server);
                PluginContext.Log.InfoFormat("PUT {0}\r\n{1}", url, json);
                var response = client.UploadString(url, "PUT", json);
                PluginContext.Log.Info("Response: " + response);
                // Removes every stored check with this id, not just one. If this save throws, the
                // method returns false even though the server has already accepted the check.
                Storage.RemoveConfirmCheque(rawCheck.id);
                return true;
            }
            catch (WebException e)
            {
                PluginContext.Log.Info(e.ToString());
                var data = e.Response?.GetResponseStream();
                if (data != null)
                {
                    var message = new StreamReader(data).ReadToEnd();
                    PluginContext.Log.Info(message);
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                return false;
            }

        }

        /// <summary>
        /// Asks the back server to refresh its category links with a POST whose body is empty,
        /// relying on the session cookies held by BackWebClient. If login fails, the "Login failed"
        /// exception reaches the general catch and is rethrown.
        /// </summary>
        public static void RefreshTree()
        {
            try
            {
                var url = String.Format("{0}/api/1.x/categorylink", Loya.back_server);
                PluginContext.Log.Info(url);
                var response = BackWebClient.UploadString(url, "POST", "");
                PluginContext.Log.Info(response);
            }
            catch (WebException e)
            {
                PluginContext.Log.Info(e.ToString());
                var data = e.Response?.GetResponseStream();
                if (data != null)
                {
                    var message = new StreamReader(data).ReadToEnd();
                    // Only this exact body text, after trimming, drops the cached client; the
                    // exception is still thrown, and the next call logs in again.
                    if (message.Trim() == "Authentication failed")
                    {
                        _backWebClient = null;
                    }
                    PluginContext.Log.Info(message);
                    throw new Exception(message);
                }
                else
                {
                    throw;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
                throw;
            }
        }
    }
}
