/*
 * Exercises the plugin's balance lookup, its confirmation queue, bill cancel, order split and
 * category refresh against the loyalty service object that PluginHost creates. The queue is kept
 * both in Storage and in the data file, so these tests read the file to see what persisted. They
 * reach the private SendConfirm and Storage.Load through reflection. The LoyaProcessors
 * dictionaries are static and keyed by order id, which is how the cancel and split tests observe
 * their effect. Request lines written to the captured console let the refresh test check the order
 * of logins and calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api.Data.View;
using Xunit;

namespace Resto.Front.Api.CydeVel.Tests
{
    public class MenuQueueAndStoresTests
    {
        [Fact]
        public void BalanceOfATypedCardATrackABarcodeOrAPhoneIsShownAndPrinted()
        {
            using var host = new PluginHost();
            var answers = new IInputDialogResult[]
            {
                new StringInputDialogResult { Result = "1000001" }, new CardInputDialogResult { FullCardTrack = ";1000001=2512?" },
                new BarcodeInputDialogResult { Barcode = "1000001" }, new PhoneInputDialogResult { PhoneNumber = "79990000001" }
            };

            // Typed text, a card track, a barcode and a phone number each resolve to card 1000001,
            // so four notifications and four slips are expected.
            foreach (var answer in answers)
            {
                host.View.InputAnswer = answer;
                host.Plugin.GetBalance(host.View, host.Printer);
            }

            Assert.All(host.Host.NotificationMessages, m => Assert.Equal("Карта: 1000001. Текущий баланс: 300.", m));
            Assert.Equal(4, host.Host.NotificationMessages.Count);
            // On the slip the balance has two decimals ("300.00"), while the notification above
            // shows "300".
            Assert.All(host.Printer.Printed, slip => Assert.Equal(new[] { "Иванов Иван Петрович", "300.00" },
                slip.Elements("pair").Select(p => (string)p.Attribute("right"))));
            Assert.Equal(4, host.Printer.Printed.Count);
        }

        [Fact]
        public void BalanceOfAnUnknownCardIsLoggedAndNotPrinted()
        {
            using var host = new PluginHost();
            host.View.InputAnswer = new StringInputDialogResult { Result = "555" };

            host.Plugin.GetBalance(host.View, host.Printer);

            Assert.Empty(host.Printer.Printed);
            // PluginHost redirects Console output, so the log line can be read from host.Output.
            Assert.Contains("Card not found: 555", host.Output);
        }

        [Fact]
        public void QueuedConfirmationStaysUntilTheTimerDeliversIt()
        {
            using var host = new PluginHost();
            var check = Loya.Precheck(Guid.NewGuid().ToString(), "1", "1000001", null, new List<Item>());
            // With no items the check's total comes back as "0.0".
            Assert.Equal("0.0", check.total);
            check.awards.awardBonus = 12;
            Loya.Confirm(check);
            // Confirm has written the check to the data file before any delivery is tried.
            Assert.Contains(check.id, File.ReadAllText(PluginHost.DataFile));

            // With the service disposed, delivery fails and the check must stay in the file.
            host.Loya.Dispose();
            Assert.False(Loya.SendConfirmCheck(check));
            Assert.Contains(check.id, File.ReadAllText(PluginHost.DataFile));

            // A fresh service at the same server address lets delivery succeed.
            host.Loya = new LoyaServer.LoyaService(Properties.Settings.Default.server + "/");
            // SendConfirm is private and takes one object argument, which is passed as null here.
            typeof(CydeVel).GetMethod("SendConfirm", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Plugin, new object[] { null });
            Assert.Empty(Storage.GetCheques());
            Assert.DoesNotContain(check.id, File.ReadAllText(PluginHost.DataFile));
            // The fresh service starts again from the 300 balance, so 312 shows the 12 awarded
            // bonuses arrived.
            Assert.Equal(312m, (decimal)host.Loya.State["clients"][0]["balance"]);
        }

        [Fact]
        public void QueueWrittenBeforeStartIsReadBack()
        {
            using var host = new PluginHost();
            File.WriteAllText(PluginHost.DataFile, JsonConvert.SerializeObject(new[] { new RawCheck { id = "before-start" } }));

            // Load is private and static, so it is invoked with no target and no arguments.
            var loaded = (List<RawCheck>)typeof(Storage).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.Equal("before-start", Assert.Single(loaded).id);
        }

        [Fact]
        public void CancelledBillDropsTheOrdersLoyaltyDataButKeepsItsGifts()
        {
            using var host = new PluginHost();
            var order = host.Order("карта 1000001", "1", "3");
            host.ServiceCheque(order);
            // A coupon is registered by hand so that the cancel has coupon data to drop.
            LoyaProcessors.Coupons[order.Id] = new List<RawCheckCoupon> { new RawCheckCoupon() };

            new BillCancelObserver().OnNext((order, host.Cashier));

            Assert.False(LoyaProcessors.ProcessorsData.ContainsKey(order.Id));
            Assert.False(LoyaProcessors.BonusData.ContainsKey(order.Id));
            Assert.False(LoyaProcessors.Coupons.ContainsKey(order.Id));
            // Gifts already added to the order survive the cancel.
            Assert.True(LoyaProcessors.Gifts.ContainsKey(order.Id));
        }

        [Fact]
        public void SplitOrderHandsItsDataToEachNewOrder()
        {
            using var host = new PluginHost();
            var order = host.Order("карта 1000001", "1", "3");
            host.ServiceCheque(order);
            var newIds = new[] { Guid.NewGuid(), Guid.NewGuid() };

            // An empty list of new ids shares the check with no other order.
            host.Plugin.OrderSplit((order, new Guid[0], host.Cashier));
            Assert.Equal(1, LoyaProcessors.ProcessorsData.Count(d => d.Value == LoyaProcessors.ProcessorsData[order.Id]));
            host.Plugin.OrderSplit((order, newIds, host.Cashier));

            foreach (var id in newIds)
            {
                // Assert.Same requires the new orders to hold the original check objects, not
                // copies.
                Assert.Same(LoyaProcessors.ProcessorsData[order.Id], LoyaProcessors.ProcessorsData[id]);
                Assert.Same(LoyaProcessors.BonusData[order.Id], LoyaProcessors.BonusData[id]);
                Assert.Same(LoyaProcessors.Gifts[order.Id], LoyaProcessors.Gifts[id]);
            }
        }

        [Fact]
        public void CategoryRefreshLogsInOnceAndAgainAfterTheSessionIsDropped()
        {
            using var host = new PluginHost();

            // Two refreshes in a row log in only once.
            Loya.RefreshTree();
            Loya.RefreshTree();
            host.Loya.Dispose();
            host.Loya = new LoyaServer.LoyaService(Properties.Settings.Default.server + "/");
            // The old session is rejected by the new service (401) and surfaces as "Authentication
            // failed". The next refresh logs in again.
            Assert.Equal("Authentication failed", Assert.Throws<Exception>(Loya.RefreshTree).Message);
            Loya.RefreshTree();

            // Keeps only the request lines and strips their common path prefix before comparing
            // the call sequence.
            var calls = host.Output.Split('\n').Where(l => l.StartsWith("POST /api/1.x/")).ToList();
            Assert.Equal(new[] { "login: 200", "categorylink: 200", "categorylink: 200", "categorylink: 401", "login: 200", "categorylink: 200" },
                calls.Select(l => l.Substring("POST /api/1.x/".Length).Trim()));
        }
    }
}
