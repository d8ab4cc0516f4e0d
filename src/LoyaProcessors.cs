/*
 * Runs two front payment types, a discount and a bonus, against the Loya service. CollectData
 * reads a card or phone, builds check items and hands a precheck on as rollback data.
 * OnPaymentAdded turns that check into discount and bonus payment sums on the order and adds free
 * gift lines. Pay reports the awards used, calls PaymentTry and Confirm, and prints the accrued
 * bonus. The static dictionaries below, keyed by order id, carry state between these calls, and
 * rollback data always wins over a stored check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.CydeVel.Properties;
using Resto.Front.Api.UI;
using Newtonsoft.Json;

namespace Resto.Front.Api.CydeVel
{
    public static class LoyaProcessors
    {
        /// <summary>
        /// Both payment types are cached after their first successful lookup. If a lookup finds no
        /// active type the field stays null, and the next read tries again.
        /// </summary>
        private static IPaymentType _bonus, _discount;
        public static IPaymentType Bonus
        {
            get
            {
                if(_bonus==null)
                    _bonus =
                    PluginContext.Operations.GetActivePaymentTypes(Processors.FirstOrDefault(a=>a.PaymentSystemKey == "LoyaBonus")).FirstOrDefault();
                return _bonus;
            }
        }
        public static IPaymentType Discount
        {
            get
            {
                if (_discount == null)
                    _discount =
                    PluginContext.Operations.GetActivePaymentTypes(Processors.FirstOrDefault(a => a.PaymentSystemKey == "LoyaDiscount")).FirstOrDefault();
                return _discount;
            }
        }
        /// <summary>
        /// The list and the dictionaries are not created here. The methods below read them
        /// directly, so each must be set before the first payment call.
        /// </summary>
        public static List<IPaymentProcessor> Processors;
        public static Dictionary<Guid, RawCheck> ProcessorsData { get; set; }
        public static Dictionary<Guid, RawCheck> BonusData { get; set; }
        public static Dictionary<Guid, List<RawCheckCoupon>> Coupons { get; set; }
        public static Dictionary<Guid, List<RawGift>> Gifts { get; set; }

        /// <summary>
        /// For each configured pattern, keeps the first capture group of the longest match; on
        /// equal length the later pattern wins because of &gt;=. If captures of "12345" and then
        /// "12345678" are found, the result is "12345678". If nothing is captured, the fallback
        /// keeps only the digits, so ";1234=56?" gives "123456".
        /// </summary>
        public static string Filter(string card)
        {
            PluginContext.Log.InfoFormat("Card was '{0}'", card);
            var res = "";
            foreach (var pattern in Settings.Default.card_patterns)
            {
                // A fresh Regex is built for every pattern on every call. A pattern with no first
                // group yields an empty capture, which adds nothing.
                var regex = new Regex(pattern);
                var m = regex.Match(card);
                if (m.Success && m.Groups[1].Length >= res.Length)
                {
                    res = m.Groups[1].Value;
                }
            }
            if (res == "")
            {
                // Each character is tried as an int on its own, so only single digit characters
                // pass.
                for (int i = 0; i < card.Length; i++)
                {
                    int k;
                    if (int.TryParse(card[i].ToString(), out k))
                    {
                        res += card[i].ToString();
                    }
                }
            }
            PluginContext.Log.InfoFormat("Card is '{0}'", res);
            return res;
        }
        /// <summary>
        /// Asks for a card with the dialog of the balance menu and runs it through Filter. A phone
        /// answer leaves the card null and comes back in phone.
        /// </summary>
        public static string ReadCard(IViewManager viewManager, out string phone)
        {
            var result = viewManager.ShowExtendedInputDialog(
                                                    "Проведите картой или введите ее номер",
                                                     "",
                                                    new ExtendedInputDialogSettings
                                                    {
                                                        EnableNumericString = true,
                                                        TabTitleNumericString = "Введите номер карты",
                                                        EnableBarcode = true,
                                                        TabTitleBarcode = "Считайте штрихкод",
                                                        EnableCardSlider = true,
                                                        EnablePhone = true,
                                                        TabTitlePhone = "Введите номер телефона"
                                                    }
                                                    );

            // The dialog returns one result type. Typed text wins, then the full card track, then
            // the barcode. A cancelled dialog or a phone answer leaves cardNumber null.
            string cardNumber = (result as StringInputDialogResult)?.Result;
            cardNumber = cardNumber ?? (result as CardInputDialogResult)?.FullCardTrack ?? (result as BarcodeInputDialogResult)?.Barcode;
            phone = (result as PhoneInputDialogResult)?.PhoneNumber;

            if (cardNumber != null)
                cardNumber = Filter(cardNumber);
            return cardNumber;
        }

        /// <summary>
        /// The order's product lines as check items, numbered from 1; deleted lines are left out.
        /// </summary>
        public static List<Item> ProductItems(IEnumerable<IOrderProductItem> orderItems)
        {
            var items = new List<Item>();
            // The counter rises only for kept lines, so ids stay contiguous even when deleted
            // lines sit between them.
            var counter = 0;
            foreach(var item in orderItems.Where(a => !a.Deleted)) {
                counter += 1;
                // Amounts use "0.##" in the current culture, then commas become dots, so 12.5 goes
                // as "12.5" and 100 as "100".
                items.Add(new Item
                {
                    sku = item.Product.Number,
                    id = counter,
                    quantity = item.Amount,
                    price = item.Product.Price.ToString("0.##").Replace(",", "."),
                    total = item.ResultSum.ToString("0.##").Replace(",", "."),
                    minTotal = "0",
                    weight = "piece"
                });
            }
            return items;
        }

        /// <summary>
        /// Nothing is collected when the order already has a check, which a card in a kitchen
        /// comment gives. Otherwise the card is asked for and the precheck of the order's items is
        /// handed on as rollback data to OnPaymentAdded and Pay.
        /// </summary>
        public static void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (ProcessorsData.ContainsKey(orderId))
                return;
            var cardNumber = ReadCard(viewManager, out var phone);
            var order = PluginContext.Operations.GetOrderById(orderId);
            // The cast drops order items that are not product lines before they are turned into
            // check items.
            var items = ProductItems(order.Items.Select(a => a as IOrderProductItem).Where(a => a != null));
            // Each precheck gets a new Guid as its check id, with the order number as text.
            context.SetRollbackData(Loya.Precheck(Guid.NewGuid().ToString(), order.Number.ToString(), cardNumber, phone, items));
        }

        /// <summary>
        /// Sets the order's payment of the given type to sum, with min and max as the limits the
        /// cashier may change it within. A zero sum deletes an existing payment of that type. A
        /// zero sum with no payment does nothing and submits nothing.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var s = operations.CreateEditSession();
            // Only the first payment of this type is touched; the order is read from
            // PluginContext, while the edit session comes from the passed operations.
            var pt = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (pt != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", pt.Type.Name);
                    s.DeletePaymentItem(pt, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", pt.Type.Name);
                    s.ChangePaymentItemSum(sum, min, max, pt, order);
                }
                // Changes are submitted under the credentials of the user acting at the front.
                operations.SubmitChanges(operations.GetCredentials(), s);
            }
            else if (sum != 0)
            {
                PluginContext.Log.InfoFormat("add type {0}", type.Name);
                // The item is added with the sum and then changed in the same session, because
                // only ChangePaymentItemSum takes the min and max limits.
                var p = s.AddPaymentItem(sum, null, type, order);
                s.ChangePaymentItemSum(sum, min, max, p, order);
                operations.SubmitChanges(operations.GetCredentials(), s);
            }
        }
        public static void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try {
                PluginContext.Log.Info("On payment added");
                // The order's current non-deleted product skus, as strings, decide which check
                // lines still count toward discount and bonus.
                var skus = order.Items.Select(a => a as IOrderProductItem).Where(a=>a != null && !a.Deleted).Select(a => a.Product.Number.ToString()).ToList();
                PluginContext.Log.Info(JsonConvert.SerializeObject(skus));

                // Rollback data from CollectData comes first. If there is none, the check stored
                // for the order is used, and with neither both sums end as zero.
                var result = context.GetRollbackData<RawCheck>() ?? ProcessorsData.FirstOrDefault(a => a.Key == order.Id).Value;
                // Sums each remaining line's discount string. The service sends '.', which is
                // swapped for the culture's separator before decimal.Parse, so "12.50" becomes
                // 12.5 under a comma culture. A null value counts as zero.
                var discount = result?.items.Where(a => skus.Contains(a.sku)).Sum(
                    a => decimal.Parse(a.awards.discount?.Replace(".",
                        CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ?? "0")) ?? decimal.Zero;
                var bonus = result?.items.Where(a => skus.Contains(a.sku)).Sum(
                    a => decimal.Parse(a.awards.allowBonusInCurrency?.Replace(".",
                        CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ?? "0")) ?? decimal.Zero;
                if (discount > decimal.Zero)
                {
                    // Min and max both equal the discount, so the cashier cannot change its sum.
                    SetType(Discount, order.Id, discount, discount, discount, operations);
                }
                else
                {
                    SetType(Discount, order.Id, 0, 0, 0, operations);
                }
                // Bonus is spent only if the cashier agrees. With a min of 0 the cashier may lower
                // the amount down to nothing.
                if (bonus > decimal.Zero && viewManager.ShowYesNoPopup("Loya", $"Списать {bonus} бонусов?"))
                {
                    SetType(Bonus, order.Id, bonus, 0, bonus, operations);
                }
                else
                {
                    SetType(Bonus, order.Id, 0, 0, 0, operations);
                    // Zeroing bonus here lets the check below treat a declined bonus as no bonus
                    // spent.
                    bonus = 0;
                }
                // Gifts can be added only while the order is New. An order past New with gifts
                // already recorded falls through both branches unchanged.
                if (result?.awards?.giftList?.Count > 0)
                {
                    if (order.Status != OrderStatus.New && !Gifts.ContainsKey(order.Id))
                    {
                        PluginContext.Log.Info("Невозможно добавить подарок, заказ в статусе Bill");
                        PluginContext.Operations.AddErrorMessage("Невозможно добавить подарок, заказ в статусе Bill","Loya");
                    }
                    else if (order.Status == OrderStatus.New)
                    {
                        PluginContext.Log.Info("Добавляем подарки");
                        // AddGifts appends zero-price lines to result.items. The precheck is then
                        // sent again with those lines, and its answer replaces the stored check.
                        var g = AddGifts(order, operations, result);
                        result = Loya.Precheck(result);
                        // Remove followed by Add overwrites any earlier entry for the order, since
                        // Add alone throws on a duplicate key.
                        if (ProcessorsData.ContainsKey(order.Id))
                        {
                            ProcessorsData.Remove(order.Id);
                        }

                        ProcessorsData.Add(order.Id, result);
                        if (Gifts.ContainsKey(order.Id))
                        {
                            Gifts.Remove(order.Id);
                        }

                        Gifts.Add(order.Id, g);
                    }
                }
                // The check is kept in BonusData only when neither discount nor bonus is spent.
                // Spending either one removes any earlier entry for the order.
                if (discount == decimal.Zero && bonus == decimal.Zero)
                {
                    if (BonusData.ContainsKey(order.Id))
                    {
                        BonusData.Remove(order.Id);
                    }
                    BonusData.Add(order.Id, result);
                    PluginContext.Log.Info("Будем начислять бонусы");
                }
                else
                {
                    if (BonusData.ContainsKey(order.Id))
                    {
                        BonusData.Remove(order.Id);
                    }
                }
            }
            catch(PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Adds one free unit of each gift sku not already recorded for the order. It also appends
        /// a zero-price line to the check for each one. Skus the front cannot find are skipped with
        /// a warning. Returns the gifts recorded before with the new ones, as the callers replace
        /// the order's list with it.
        /// </summary>
        public static List<RawGift> AddGifts(IOrder order, IOperationService operations, RawCheck result)
        {
            // In Bill status nothing is added, and an empty list comes back.
            if (order.Status == OrderStatus.Bill)
            {
                PluginContext.Log.Info("Не добавляем подарки в статусе - пречек");
                return new List<RawGift>();
            }

            // Copies the recorded list, so the dictionary's list is not changed before the caller
            // replaces it.
            var newGifts = Gifts.ContainsKey(order.Id) ? new List<RawGift>(Gifts[order.Id]) : new List<RawGift>();
            foreach (var awardsGift in result.awards.giftList)
            {
                foreach (var sku in awardsGift.skuList)
                {
                    // The duplicate test checks only the gifts recorded before this call, not
                    // those added in this loop.
                    if (Gifts.ContainsKey(order.Id) && Gifts[order.Id].Exists(a => a.sku == sku.sku))
                    {
                        PluginContext.Log.Info("Подарок был добавлен " + sku.sku);
                    }
                    else
                    {
                        // A gift sku is matched to an active product by its Number.
                        var prod = PluginContext.Operations.GetActiveProducts().FirstOrDefault(a => a.Number == sku.sku);
                        if (prod == null)
                        {
                            PluginContext.Log.Warn("Нет продукта со SKU "+sku.sku);
                            continue;
                        }

                        // Each gift is submitted in its own session. The order is read again
                        // through operations so that session works on its current state, and the
                        // line goes to the first guest, or to none.
                        var s = operations.CreateEditSession();
                        var o = operations.GetOrderById(order.Id);
                        var pr = s.AddOrderProductItem(1, prod, o, o.Guests?.FirstOrDefault());
                        var simpleModifiers = prod.GetSimpleModifiers();
                        foreach (var simpleModifier in simpleModifiers)
                        {
                            // Simple modifiers with a positive minimum amount are added at exactly
                            // that amount. Those with a zero minimum are left off.
                            if (simpleModifier.MinimumAmount > 0)
                            {
                                s.AddOrderModifierItem(simpleModifier.MinimumAmount, simpleModifier.Product, null,
                                    o, pr);
                            }
                        }

                        operations.SubmitChanges(operations.GetCredentials(), s);

                        newGifts.Add(new RawGift()
                        {
                            campaignId = awardsGift.campaignId, listId = awardsGift.listId, quantity = 1,
                            sku = sku.sku, name = sku.name
                        });
                        var item = new Item();
                        item.sku = sku.sku;
                        // Ids continue after the existing lines, so a check with 3 items gets gift
                        // id 4.
                        item.id = result.items.Count + 1;
                        item.quantity = 1;
                        item.price = "0";
                        item.total = "0";
                        item.minTotal = "0";
                        item.weight = "piece";
                        result.items.Add(item);
                    }
                }
            }

            return newGifts;
        }

        internal static void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId,
            Guid transactionId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        internal static void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A null check means the order was already paid through here, as its entry is
                // removed after Confirm. The method then only logs and returns.
                var result = context.GetRollbackData<RawCheck>() ?? ProcessorsData.FirstOrDefault(a=>a.Key==order.Id).Value;
                if (result == null)
                {
                    PluginContext.Log.Info("Оплата уже прошла");
                    return;
                }
                result.usedAwards = new RawCheckUserdAwards();
                var payments = PluginContext.Operations.GetOrderById(order.Id)
                    .Payments;
                // Bonus and discount come from the payments actually on the order, so a lowered
                // bonus sum is what gets reported.
                var bonus = payments.FirstOrDefault(a => a.Type.Id == Bonus.Id)?.Sum ?? 0;
                var discount = payments.FirstOrDefault(a => a.Type.Id == Discount.Id)?.Sum ?? 0;
                // Cash is only logged. With a result sum of 1000, bonus 150 and discount 100, it
                // logs 750.
                var cash = PluginContext.Operations.GetOrderById(order.Id).ResultSum - bonus - discount;
                PluginContext.Log.InfoFormat("Bonus:{0} Discount:{1} Cash: {2}", bonus, discount,cash);
                // With bonus 150 and lines allowing 100 and 80, the first line reports 100 and
                // leaves 50. The second reports min(50, 80) = 50, and later lines report 0.
                var left = bonus;
                foreach (var item in result.items)
                {
                    // Each line reports its allowed bonus until the bonus spent is used up, so the
                    // lines add up to the sum the cashier left. Discount is always reported in full.
                    item.usedAwards = new RawCheckUserdAwards();
                    if (bonus > 0)
                    {
                        item.usedAwards.usedBonusInCurrency = Math.Min(left, decimal.Parse(item.awards?.allowBonusInCurrency?.Replace(".",
                            CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ?? "0"));
                        left -= item.usedAwards.usedBonusInCurrency.Value;
                    }
                    else
                    {
                        item.usedAwards.usedBonusInCurrency = 0;
                    }
                    item.usedAwards.usedDiscount = decimal.Parse(item.awards?.discount?.Replace(".",
                        CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ?? "0");
                    
                }

                // The check-level totals are the payment sums, not the sum of the per-line values.
                result.usedAwards.usedBonusInCurrency = bonus;
                result.usedAwards.usedDiscount = discount;
                if (Gifts.ContainsKey(order.Id))
                {
                    // Gifts recorded for the order go along as used gifts; with none, usedGiftList
                    // stays unset.
                    result.usedAwards.usedGiftList = Gifts[order.Id];
                }
                var res = Loya.PaymentTry(result);

                // Coupons from the PaymentTry answer replace any earlier list for the order. With
                // none, an earlier list stays.
                if (res.awards.coupons?.Count>0)
                {
                    if (Coupons.ContainsKey(order.Id))
                    {
                        Coupons.Remove(order.Id);
                    }
                    Coupons.Add(order.Id,res.awards.coupons);
                }

                // Removing the entry after Confirm makes a repeated Pay without rollback data
                // return early instead of confirming twice.
                Loya.Confirm(res);
                ProcessorsData.Remove(order.Id);
                // The slip prints the bonus accrued in the PaymentTry answer between two star
                // lines.
                printer.Print(new ReceiptSlip
                {
                    Doc = new XElement("doc",
                        new XElement("line", "*"),
                        new XElement("center", "Loya"),
                        new XElement("pair", new XAttribute("left", "Начислено бонусов:"), new XAttribute("right", res.awards.awardBonusInCurrency)),
                        new XElement("line", "*"))
                });
            }
            catch(PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        internal static void ReturnPay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
