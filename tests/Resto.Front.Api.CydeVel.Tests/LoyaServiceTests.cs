/*
 * Runs one check through the loyalty calls in their order: precheck, payment try, confirm, and
 * sending the queued confirmation. It then reads the client balance stored by the loyalty service
 * to see that the spent bonuses and the earned bonuses both landed.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Resto.Front.Api.CydeVel.Tests
{
    public class LoyaServiceTests
    {
        [Fact]
        public void PrecheckPaymentTryAndConfirmMoveTheBalanceByTheDataFileRates()
        {
            using var host = new PluginHost();
            var items = new List<Item>
            {
                new Item { id = 1, sku = "1", quantity = 1, price = "700", total = "700" },
                new Item { id = 2, sku = "2", quantity = 1, price = "200", total = "200" }
            };

            var precheck = Loya.Precheck(Guid.NewGuid().ToString(), "7", "1000001", null, items);
            // 90.00 is 10% of the 900 total of both items.
            Assert.Equal("90.00", precheck.awards.discount);
            Assert.Equal("300.00", precheck.awards.allowBonusInCurrency);
            Assert.Equal("Скидка гостя 10%", precheck.results[0].campaign.name);

            precheck.usedAwards = new RawCheckUserdAwards { usedBonusInCurrency = 100, usedDiscount = 90 };
            var paid = Loya.PaymentTry(precheck);
            Assert.Equal(35.5m, paid.awards.awardBonus); // 5% of 900 - 90 - 100

            Loya.Confirm(paid);
            Assert.True(Loya.SendConfirmCheck(Storage.GetCheques()[0]));
            // The card starts with the 300 that the precheck offered, loses the 100 spent and
            // gains the 35.5 awarded.
            Assert.Equal(300 - 100 + 35.5m, (decimal)host.Loya.State["clients"][0]["balance"]);
        }
    }
}
