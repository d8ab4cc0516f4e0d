// Stand-in for the loyalty service that the plugin's Loya class calls over HTTP. Its state comes
// from data.json beside it and is kept in memory while it runs; every answer is computed from the
// request and that state. Money goes out as strings with '.' and two decimals where the plugin
// keeps strings, as numbers where it keeps numbers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoyaServer
{
    public class LoyaService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> confirmed = new HashSet<string>();
        private readonly HashSet<string> sessions = new HashSet<string>();

        /// <summary>url ends with '/', as HttpListener wants.</summary>
        public LoyaService(string url, string dataFile = null)
        {
            State = JObject.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The data file as it stands now: balances change with each confirmed check.</summary>
        public JObject State { get; }

        private IEnumerable<JObject> Clients => State["clients"].Children<JObject>();

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            string body;
            try
            {
                var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                (status, body) = (request.HttpMethod + " " + request.Url.AbsolutePath) switch
                {
                    "POST /api/1.x/login" => Login(JObject.Parse(text), context.Response),
                    "POST /api/1.x/categorylink" => sessions.Contains(request.Cookies["session"]?.Value ?? "")
                        ? (200, new JObject { ["categories"] = new JArray(Clients.Select(c => c["category"]).Distinct()) }.ToString())
                        : (401, "Authentication failed"),
                    _ when !Authorized(request.Headers["Authorization"]) => (401, "Authentication failed"),
                    "PUT /api/1.x/precheck" => Precheck(JObject.Parse(text)),
                    "PUT /api/1.x/paymenttry" => PaymentTry(JObject.Parse(text)),
                    "PUT /api/1.x/checkconfirm" => CheckConfirm(JObject.Parse(text)),
                    _ => (404, "No such method"),
                };
            }
            catch (Exception e)
            {
                (status, body) = (e is LoyaError error ? error.Status : 400, e.Message);
            }
            Console.WriteLine("{0} {1}: {2}", request.HttpMethod, request.Url.AbsolutePath, status);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>Basic authorization of "email:password:apikey", the password lowercased.</summary>
        private bool Authorized(string header)
        {
            if (header == null || !header.StartsWith("Basic "))
                return false;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            return pair == State["email"] + ":" + ((string)State["password"]).ToLowerInvariant() + ":" + State["apikey"];
        }

        private (int, string) Login(JObject login, HttpListenerResponse response)
        {
            if ((string)login["apikey"] != (string)State["apikey"] || (string)login["email"] != (string)State["email"]
                || (string)login["password"] != (string)State["password"])
                return (401, "Authentication failed");
            var session = Guid.NewGuid().ToString("N");
            sessions.Add(session);
            response.SetCookie(new Cookie("session", session, "/"));
            return (200, new JObject { ["email"] = login["email"] }.ToString());
        }

        private (int, string) Precheck(JObject check)
        {
            Compute(check);
            return (200, check.ToString(Formatting.None));
        }

        private (int, string) PaymentTry(JObject check)
        {
            var (client, total) = Compute(check);
            var usedBonus = (decimal?)check["usedAwards"]?["usedBonusInCurrency"] ?? 0;
            var usedDiscount = (decimal?)check["usedAwards"]?["usedDiscount"] ?? 0;
            if (usedBonus > ((decimal?)client?["balance"] ?? 0))
                throw new LoyaError(400, "Not enough bonuses: " + usedBonus);
            var award = client == null ? 0 : Math.Round((decimal)State["bonusRates"]["award"] * (total - usedDiscount - usedBonus), 2);
            var awards = (JObject)check["awards"];
            awards["awardBonus"] = award;
            awards["awardBonusInCurrency"] = Money(award);
            var rule = State["couponRule"];
            if (total >= (decimal)rule["threshold"])
                awards["coupons"] = new JArray(new JObject
                {
                    ["id"] = rule["id"], ["couponRuleId"] = rule["id"], ["name"] = rule["name"], ["desc"] = rule["desc"],
                    ["barcode"] = ((string)check["id"]).Replace("-", "").ToUpperInvariant()
                });
            return (200, check.ToString(Formatting.None));
        }

        /// <summary>Applies a check to the client's balance once per check id.</summary>
        private (int, string) CheckConfirm(JObject check)
        {
            var client = FindClient(check);
            var applied = confirmed.Add((string)check["id"]);
            if (applied && client != null)
                client["balance"] = (decimal)client["balance"] - ((decimal?)check["usedAwards"]?["usedBonusInCurrency"] ?? 0)
                                    + ((decimal?)check["awards"]?["awardBonus"] ?? 0);
            return (200, new JObject { ["id"] = check["id"], ["applied"] = applied, ["balance"] = client?["balance"] }.ToString());
        }

        /// <summary>
        /// Sets the awards of the check and of each item, its results, gifts and client, and gives
        /// the client (null for a check without card or phone) and the check's total.
        /// </summary>
        private (JObject, decimal) Compute(JObject check)
        {
            if ((string)check["merchantId"] != (string)State["merchantId"] || (string)check["pos"] != (string)State["pos"])
                throw new LoyaError(400, "Unknown merchant or pos");
            var client = FindClient(check);
            var percent = client == null ? 0 : (decimal)State["discountCampaign"]["percent"];
            var payShare = (decimal)State["bonusRates"]["payShare"];
            var left = (decimal?)client?["balance"] ?? 0;
            decimal total = 0, discount = 0, allow = 0;
            var items = check["items"] as JArray ?? new JArray();
            foreach (var item in items.Children<JObject>())
            {
                var itemTotal = Parse(item["total"]);
                var itemDiscount = Math.Round(itemTotal * percent / 100, 2);
                var itemAllow = Math.Min(Math.Round((itemTotal - itemDiscount) * payShare, 2), left);
                left -= itemAllow;
                total += itemTotal;
                discount += itemDiscount;
                allow += itemAllow;
                item["awards"] = new JObject { ["discount"] = Money(itemDiscount), ["allowBonusInCurrency"] = Money(itemAllow) };
            }
            var award = client == null ? 0 : Math.Round((decimal)State["bonusRates"]["award"] * (total - discount), 2);
            var gift = State["giftCampaign"];
            var giftGiven = items.Any(i => (string)i["sku"] == (string)gift["sku"] && Parse(i["price"]) == 0);
            check["awards"] = new JObject
            {
                ["discount"] = Money(discount), ["allowBonus"] = allow, ["allowBonusInCurrency"] = Money(allow),
                ["awardBonus"] = award, ["awardBonusInCurrency"] = Money(award),
                ["giftList"] = client != null && total >= (decimal)gift["threshold"] && !giftGiven
                    ? new JArray(new JObject
                    {
                        ["campaignId"] = gift["id"], ["listId"] = gift["listId"],
                        ["skuList"] = new JArray(new JObject { ["sku"] = gift["sku"], ["name"] = gift["name"] })
                    })
                    : new JArray()
            };
            var campaign = State["discountCampaign"];
            check["results"] = discount > 0
                ? new JArray(new JObject { ["campaign"] = new JObject { ["id"] = campaign["id"], ["name"] = campaign["name"] }, ["discount"] = Money(discount) })
                : new JArray();
            check["client"] = client == null ? null : new JObject
            {
                ["id"] = client["id"], ["surname"] = client["surname"], ["name"] = client["name"], ["patronymic"] = client["patronymic"],
                ["cardNumber"] = client["cardNumber"], ["categoryName"] = client["category"],
                ["account"] = new JObject
                {
                    ["balance"] = client["balance"], ["balanceInCurrency"] = Money((decimal)client["balance"]),
                    ["active"] = client["balance"], ["activeInCurrency"] = Money((decimal)client["balance"])
                }
            };
            if (client != null)
                check["cardNumber"] = client["cardNumber"];
            return (client, total);
        }

        /// <summary>The client of the card, else of the phone; null when the check names neither.</summary>
        private JObject FindClient(JObject check)
        {
            var card = (string)check["cardNumber"];
            var phone = (string)check["phoneNumber"];
            if (!string.IsNullOrEmpty(card))
                return Clients.FirstOrDefault(c => (string)c["cardNumber"] == card) ?? throw new LoyaError(404, "Card not found: " + card);
            if (!string.IsNullOrEmpty(phone))
                return Clients.FirstOrDefault(c => (string)c["phone"] == phone) ?? throw new LoyaError(404, "Phone not found: " + phone);
            return null;
        }

        private static decimal Parse(JToken money) => decimal.Parse((string)money ?? "0", CultureInfo.InvariantCulture);

        private static string Money(decimal sum) => sum.ToString("0.00", CultureInfo.InvariantCulture);

        private class LoyaError : Exception
        {
            public LoyaError(int status, string message) : base(message) { Status = status; }
            public int Status { get; }
        }
    }
}
