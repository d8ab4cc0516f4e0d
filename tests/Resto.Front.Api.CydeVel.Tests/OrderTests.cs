/*
 * Tests the payment path of an order from kitchen ticket to cash receipt. Printing the service
 * cheque reads the card from the first item's comment and stores the server's check in
 * LoyaProcessors. The bonus and discount processors (Processors[0] and Processors[1]) then turn
 * that check into payments. BillChequePrint and CashChequePrint add footers built from it. Amounts
 * come from a 10% discount campaign, a 5% earn rate and a 300 balance. Each expectation below is
 * traced from those figures.
 */
using System;
using System.Globalization;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Host;
using Xunit;

namespace Resto.Front.Api.CydeVel.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// Returns the sum of the first payment of the given type, or null when the order has none.
        /// </summary>
        private static decimal? PaymentSum(Order order, Guid typeId) => order.Payments.FirstOrDefault(p => p.Type.Id == typeId)?.Sum;

        [Fact]
        public void KitchenCommentCardStoresTheServicesCheck()
        {
            using var host = new PluginHost();
            // The card number comes from the kitchen comment; "без лука" holds none, so that order
            // gets no stored check.
            var order = host.Order("карта 1000001", "1", "2");
            order.CompoundItems.Add(new OrderCompoundItem());
            var plain = host.Order("без лука", "1", "2");

            host.ServiceCheque(order);
            host.ServiceCheque(plain);

            var check = LoyaProcessors.ProcessorsData[order.Id];
            Assert.Equal("1000001", check.cardNumber);
            // Per-item discounts are 10% of 700 and of 200.
            Assert.Equal(new[] { "70.00", "20.00" }, check.items.Select(i => i.awards.discount));
            // The whole 300 available balance is placed on the first item.
            Assert.Equal(new[] { "300.00", "0.00" }, check.items.Select(i => i.awards.allowBonusInCurrency));
            Assert.False(LoyaProcessors.ProcessorsData.ContainsKey(plain.Id));
            // Printing the ticket only stores the check; payments come later from the processors.
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void GiftIsAddedOnceWithItsRequiredModifierAndTheCheckSentAgain()
        {
            using var host = new PluginHost();
            // Products 1, 2 and 2 make 1100, enough for the gift product 900 to be offered.
            var order = host.Order("карта 1000001", "1", "2", "2");

            host.ServiceCheque(order);

            var check = LoyaProcessors.ProcessorsData[order.Id];
            Assert.Same(check, LoyaProcessors.BonusData[order.Id]);
            // The gift is already an item of the stored check at price "0", and its gift list is
            // empty.
            Assert.Contains(check.items, i => i.sku == "900" && i.price == "0");
            Assert.Empty(check.awards.giftList);

            // Two more prints must not add the gift a second time.
            host.ServiceCheque(order);
            host.ServiceCheque(order);
            var gift = Assert.Single(order.Items, i => i.Product.Number == "900");
            // Only modifier 901 is required (minimum 1); the optional 902 is left off.
            Assert.Equal(new[] { "901" }, gift.AssignedModifiers.Select(m => m.Product.Number));
            Assert.Equal("900", Assert.Single(LoyaProcessors.Gifts[order.Id]).sku);
        }

        [Fact]
        public void BillFooterShowsTheBonusesTheCampaignDiscountAndTheTotal()
        {
            using var host = new PluginHost();
            var order = host.Order("карта 1000001", "1", "2");
            host.ServiceCheque(order);

            // Puts another result first; the footer must still name the discount campaign.
            LoyaProcessors.ProcessorsData[order.Id].results.Insert(0, new Result { campaign = new Campaign { name = "Подарок" } });
            var footer = host.Plugin.BillChequePrint(order.Id).AfterFooter;

            var pairs = footer.Elements("pair").Select(p => (string)p.Attribute("left") + " " + (string)p.Attribute("right"));
            // 900 less the 90 discount gives 810 to pay, and 5% of 810 gives 40.50.
            Assert.Equal(new[] { "Доступно бонусов для оплаты: 300.00", "Сумма бонусов к начислению: 40.50",
                                 "Скидка гостя 10% 90.00", "Итого к оплате:  810" }, pairs);
            // An order without a card comment has no footer.
            Assert.Null(host.Plugin.BillChequePrint(host.Order(null, "1").Id));
            var failed = host.Order("карта 1000001", "1");
            // A check stored as null also yields no footer.
            LoyaProcessors.ProcessorsData[failed.Id] = null;
            Assert.Null(host.Plugin.BillChequePrint(failed.Id));
        }

        [Fact]
        public void ServiceAmountsAreReadUnderACommaCulture()
        {
            using var host = new PluginHost();
            var culture = CultureInfo.CurrentCulture;
            // ru-RU writes decimals with a comma, which must not break reading the server's
            // "70.00"-style strings.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                var order = host.Order("карта 1000001", "1", "2");
                // Half a portion of product 1 plus product 2 makes 350 + 200 = 550. The discount
                // is 55, and the bonus is 247.5, half of the 495 left.
                order.Items[0].Amount = 0.5m;
                host.ServiceCheque(order);
                // Answers yes to the dialog shown when the bonus payment is added.
                host.View.YesNoAnswer = true;
                LoyaProcessors.Processors[0].OnPaymentAdded(order, null, host.Cashier, host.Host, host.Printer, host.View, new PaymentDataContext());

                Assert.Equal(55m, PaymentSum(order, PluginHost.DiscountTypeId));
                Assert.Equal(247.5m, PaymentSum(order, PluginHost.BonusTypeId));
                // The closing footer pair shows 550 − 55 = 495.
                Assert.Equal("495", host.Plugin.BillChequePrint(order.Id).AfterFooter.Elements("pair").Last().Attribute("right").Value);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PayingSetsTheServicesSumsAndPaySendsConfirmsAndPrintsOnce()
        {
            using var host = new PluginHost();
            // Products 1 and 3 make 1900, so the discount is 190 and the bonus offered is the
            // whole 300 balance.
            var order = host.Order("карта 1000001", "1", "3");
            host.ServiceCheque(order);
            var bonus = LoyaProcessors.Processors[0];
            var contexts = LoyaProcessors.Processors.ToDictionary(p => p, p => new PaymentDataContext());
            host.View.YesNoAnswer = true;

            foreach (var (processor, context) in contexts)
                processor.CollectData(order.Id, Guid.Empty, host.Cashier, host.Printer, host.View, context);
            bonus.OnPaymentAdded(order, null, host.Cashier, host.Host, host.Printer, host.View, contexts[bonus]);
            Assert.Equal(190m, PaymentSum(order, PluginHost.DiscountTypeId));
            Assert.Equal(300m, PaymentSum(order, PluginHost.BonusTypeId));
            // The cashier lowers the bonus payment to 100 before paying.
            order.Payments.Single(p => p.Type.Id == PluginHost.BonusTypeId).Sum = 100;

            // Every processor is paid, yet only one confirmation and one slip must result.
            foreach (var (processor, context) in contexts)
                processor.Pay(100, order, null, Guid.NewGuid(), null, host.Cashier, host.Host, host.Printer, host.View, context);

            var queued = Assert.Single(Storage.GetCheques());
            Assert.Equal(100m, queued.usedAwards.usedBonusInCurrency);
            // The 100 spent is spread over the items, and their shares sum back to 100.
            Assert.Equal(100m, queued.items.Sum(i => i.usedAwards.usedBonusInCurrency));
            Assert.Equal(190m, queued.usedAwards.usedDiscount);
            Assert.Contains(queued.id, System.IO.File.ReadAllText(PluginHost.DataFile));
            Assert.Single(LoyaProcessors.Coupons[order.Id]);
            var slip = Assert.Single(host.Printer.Printed);
            // 1900 − 190 − 100 = 1610, and 5% of 1610 is 80.50.
            Assert.Equal("80.50", slip.Elements("pair").Single(p => (string)p.Attribute("left") == "Начислено бонусов:").Attribute("right").Value);
        }

        [Fact]
        public void DeclinedBonusWithoutDiscountLeavesTheOrderToEarnBonuses()
        {
            using var host = new PluginHost();
            // With the campaign at 0% there is no discount payment to add.
            host.Loya.State["discountCampaign"]["percent"] = 0;
            var order = host.Order("карта 1000001", "1", "2");
            host.ServiceCheque(order);
            // Declining the bonus dialog adds no bonus payment either.
            host.View.YesNoAnswer = false;

            LoyaProcessors.Processors[0].OnPaymentAdded(order, null, host.Cashier, host.Host, host.Printer, host.View, new PaymentDataContext());

            Assert.Empty(order.Payments);
            // The order keeps its check for earning bonuses later.
            Assert.Same(LoyaProcessors.ProcessorsData[order.Id], LoyaProcessors.BonusData[order.Id]);
        }

        [Fact]
        public void CollectDataAsksForTheCardWhenNoCheckIsStored()
        {
            using var host = new PluginHost();
            // No comment means no stored check, so the card must come from the input dialog.
            var order = host.Order(null, "1", "2");
            order.CompoundItems.Add(new OrderCompoundItem());
            host.View.InputAnswer = new StringInputDialogResult { Result = "1000001" };
            var context = new PaymentDataContext();

            // Processors[1] is the discount processor.
            LoyaProcessors.Processors[1].CollectData(order.Id, PluginHost.DiscountTypeId, host.Cashier, host.Printer, host.View, context);
            LoyaProcessors.Processors[1].OnPaymentAdded(order, null, host.Cashier, host.Host, host.Printer, host.View, context);

            // The check fetched for the typed card is kept as the rollback data of the payment
            // context.
            Assert.Equal("1000001", context.GetRollbackData<RawCheck>().cardNumber);
            // 10% of the 900 order.
            Assert.Equal(90m, PaymentSum(order, PluginHost.DiscountTypeId));
        }

        [Fact]
        public void GiftIsRefusedOnceTheOrderIsBilled()
        {
            using var host = new PluginHost();
            var order = host.Order("карта 1000001", "1", "3");
            // An order already in Bill status can no longer take the gift item.
            order.Status = OrderStatus.Bill;
            host.ServiceCheque(order);

            LoyaProcessors.Processors[0].OnPaymentAdded(order, null, host.Cashier, host.Host, host.Printer, host.View, new PaymentDataContext());

            // Exactly one error message is shown, and it names the status.
            Assert.Equal("Невозможно добавить подарок, заказ в статусе Bill", Assert.Single(host.Host.ErrorMessages));
            Assert.DoesNotContain(order.Items, i => i.Product.Number == "900");
            Assert.False(LoyaProcessors.Gifts.ContainsKey(order.Id));
        }

        [Fact]
        public void CashReceiptEarnsTheBonusesOfAnOrderThatSpentNothing()
        {
            using var host = new PluginHost();
            // Products 1, 2 and 2 make 1100 with no discount or bonus paid, so 5% earns 55.00.
            var order = host.Order("карта 1000001", "1", "2", "2");
            host.ServiceCheque(order);

            var footer = host.Plugin.CashChequePrint(order.Id).AfterCheque;

            Assert.Contains("55.00", footer.Elements("pair").Select(p => (string)p.Attribute("right")));
            // The receipt itself queues the confirmation for the card.
            Assert.Equal("1000001", Assert.Single(Storage.GetCheques()).cardNumber);
        }

        [Fact]
        public void CashReceiptReportsASaleWithoutCardAndPrintsItsCoupon()
        {
            using var host = new PluginHost();
            var order = host.Order(null, "1", "3");
            // Adds modifier 901 to the first item.
            order.Items[0].AssignedModifiers.Add(new OrderModifierItem { Product = host.Host.Products.First(p => p.Number == "901"), Amount = 1 });
            order.CompoundItems.Add(new OrderCompoundItem());

            var footer = host.Plugin.CashChequePrint(order.Id).AfterCheque;

            var sale = Assert.Single(Storage.GetCheques());
            Assert.Null(sale.cardNumber);
            // The modifier is sent as its own line, numbered between the two products.
            Assert.Equal(new[] { "1:1", "2:901", "3:3" }, sale.items.Select(i => i.id + ":" + i.sku));
            Assert.Equal(new[] { "pagecut", "center", "center", "barcode" }, footer.Elements().Select(e => e.Name.LocalName));
            // The coupon barcode is the sale id with hyphens removed, in upper case.
            Assert.Equal(sale.id.Replace("-", "").ToUpperInvariant(), footer.Element("barcode").Value);
        }

        [Fact]
        public void CashReceiptPrintsWithoutFooterWhenTheServiceFails()
        {
            using var host = new PluginHost();
            var order = host.Order(null, "1");
            // With the service gone, CashChequePrint returns no footer and nothing is queued.
            host.Loya.Dispose();

            Assert.Null(host.Plugin.CashChequePrint(order.Id));
            Assert.Empty(Storage.GetCheques());
        }
    }
}
