/*
 * Plugs the Loya loyalty service into the front-office application. The constructor registers two
 * payment processors, a plugin-menu balance button, handlers for cheque printing, bill
 * cancellation and order splitting, and a 15-second timer. Handlers share state only through the
 * static LoyaProcessors dictionaries keyed by order id. OnServiceChequePrint reads a card number
 * from item comments and stores a precheck, gifts and bonus data; BillChequePrint prints from the
 * stored precheck; CashChequePrint turns bonus data into a payment attempt and confirmation.
 * OrderSplit copies stored entries to new orders, and the timer resends cheques held in Storage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.CydeVel.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.CydeVel
{
    [PluginLicenseModuleId(21020418)]
    public class CydeVel : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Replaces all four static LoyaProcessors dictionaries with empty ones before anything
        /// subscribes. Every handle then goes onto _subscriptions so that Dispose can release it.
        /// </summary>
        public CydeVel()
        {
            _subscriptions = new Stack<IDisposable>();

            var actionBonus = new LoyaBonus();
            var actionDiscount = new LoyaDiscount();

            LoyaProcessors.ProcessorsData = new Dictionary<Guid, RawCheck>();
            LoyaProcessors.BonusData = new Dictionary<Guid, RawCheck>();
            LoyaProcessors.Coupons = new Dictionary<Guid, List<RawCheckCoupon>>();
            LoyaProcessors.Gifts = new Dictionary<Guid, List<RawGift>>();
            

            var observer = new BillCancelObserver();

            PluginContext.Log.Info("CydeVel Payment Type Initialization started.");

            // A license or registration exception shuts the plugin down and returns early. Handles
            // pushed before the failure stay on the stack and are still released by Dispose, but
            // the two processors are never pushed.
            try
            {
                // The list is filled before registration, so it holds both processors even if
                // registration then fails.
                LoyaProcessors.Processors = new List<IPaymentProcessor>();
                LoyaProcessors.Processors.Add(actionBonus);
                LoyaProcessors.Processors.Add(actionDiscount);

                _subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(actionBonus, false));
                _subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(actionDiscount, false));
                // The menu button passes the view manager and receipt printer from its context on
                // to GetBalance.
                _subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Loya - баланс карты", ctx => GetBalance(ctx.Item1, ctx.Item2)));
                _subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrint));
                _subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrint));
                _subscriptions.Push(PluginContext.Notifications.ServiceChequePrinted.Subscribe(OnServiceChequePrint));
                _subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(observer));
                _subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplit));
                // The timer is disposable, so it joins the stack. It first fires 15 seconds after
                // construction and then every 15 seconds on a thread-pool thread, calling
                // SendConfirm.
                _subscriptions.Push(new System.Threading.Timer(SendConfirm, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15)));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("Payment system '{0}': '{1}' wasn't registered. Reason: {2}",
                    actionBonus.PaymentSystemKey, actionBonus.PaymentSystemName, ex.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }

            // These are pushed last, so Dispose, which pops, releases the processors before the
            // timer and the subscriptions.
            _subscriptions.Push(actionBonus);
            _subscriptions.Push(actionDiscount);

            try
            {
                // The returned product list is not used. Any exception is only logged and does not
                // stop initialization.
                PluginContext.Operations.GetActiveProducts();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

        }

        /// <summary>
        /// Retries pending confirmations. A cheque is removed from Storage only when
        /// SendConfirmCheck returns true, so failed sends are tried again on the next tick. An
        /// exception ends the pass for that tick and is logged rather than escaping from the timer
        /// callback.
        /// </summary>
        private void SendConfirm(object state)
        {
            try
            {
                var cheques = Storage.GetCheques();
                foreach(var check in cheques)
                {
                    if(Loya.SendConfirmCheck(check))
                    {
                        Storage.RemoveConfirmCheque(check.id);
                    }
                }
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Copies the original order's stored bonus data, precheck and gift list to every new order
        /// id, overwriting existing entries for those ids. The original order keeps its entries,
        /// and coupons are not copied. The copied gift entries all point at the same List instance,
        /// so a change made through one id shows under all of them.
        /// </summary>
        public void OrderSplit((IOrder, Guid[], IUser) ctx)
        {
            try
            {
                var orderId = ctx.Item1.Id;
                var new_ids = ctx.Item2;
                // Aggregate without a seed throws on an empty id array. The catch below logs the
                // exception, and nothing is copied.
                PluginContext.Log.InfoFormat("On order {0} split to {1}", orderId, new_ids
                    .Select(a => a.ToString()).Aggregate((a, b) => a + ", " + b));


                if(LoyaProcessors.BonusData.ContainsKey(orderId))
                {
                    PluginContext.Log.Info("adding bonus data");
                    var old_data = LoyaProcessors.BonusData[orderId];

                    foreach(var newid in new_ids)
                    {
                        if(LoyaProcessors.BonusData.ContainsKey(newid))
                        {
                            LoyaProcessors.BonusData[newid] = old_data;
                        }
                        else
                        {
                            LoyaProcessors.BonusData.Add(newid, old_data);
                        }
                    }
                }


                if (LoyaProcessors.ProcessorsData.ContainsKey(orderId))
                {
                    PluginContext.Log.Info("adding processors data");
                    var old_data = LoyaProcessors.ProcessorsData[orderId];

                    foreach (var newid in new_ids)
                    {
                        if (LoyaProcessors.ProcessorsData.ContainsKey(newid))
                        {
                            LoyaProcessors.ProcessorsData[newid] = old_data;
                        }
                        else
                        {
                            LoyaProcessors.ProcessorsData.Add(newid, old_data);
                        }
                    }
                }


                if (LoyaProcessors.Gifts.ContainsKey(orderId))
                {
                    PluginContext.Log.Info("adding gifts data");
                    var old_data = LoyaProcessors.Gifts[orderId];

                    foreach (var newid in new_ids)
                    {
                        if (LoyaProcessors.Gifts.ContainsKey(newid))
                        {
                            LoyaProcessors.Gifts[newid] = old_data;
                        }
                        else
                        {
                            LoyaProcessors.Gifts.Add(newid, old_data);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Pops and disposes every handle in reverse order of registration. The stack is left
        /// empty, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            while (_subscriptions.Count > 0)
                _subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// Reads a card number and phone through LoyaProcessors.ReadCard. It then runs a precheck
        /// with a fresh guid, order number "1" and no items, only to fetch the client's account. A
        /// null precheck shows an error message. Otherwise the active amount appears in a 15-second
        /// notification, and a slip with the client's full name and balanceInCurrency is printed.
        /// Any exception is logged at Info level and nothing more happens.
        /// </summary>
        public void GetBalance(IViewManager viewManager, IReceiptPrinter printer)
        {
            try
            {
                PluginContext.Log.Info("GetBalance");
                var cardNumber = LoyaProcessors.ReadCard(viewManager, out var phone);

                var precheck = Loya.Precheck(Guid.NewGuid().ToString(), "1", cardNumber, phone, new List<Item>());

                if (precheck == null)
                {
                    PluginContext.Operations.AddErrorMessage("Невозможно узнать баланс", "Loya", null);
                    return;
                }

                // If client or account is null, the notification still shows with an empty
                // balance. Building the slip below then throws, and the catch logs the exception.
                PluginContext.Operations.AddNotificationMessage(string.Format("Карта: {0}. Текущий баланс: {1}.", precheck?.cardNumber, precheck?.client?.account?.active), "Loya", TimeSpan.FromSeconds(15));

                var doc = new XElement("doc",
                                            new XElement("line", "*"),
                                            new XElement("pair", new XAttribute("left", "Клиент: "), new XAttribute("right", string.Format("{0} {1} {2}", precheck.client.surname, precheck.client.name, precheck.client.patronymic))),
                                            new XElement("pair", new XAttribute("left", "Баланс:"), new XAttribute("right", precheck.client.account.balanceInCurrency)),
                                            new XElement("line", "*")
                                        );

                printer.Print(new ReceiptSlip { Doc = doc });
            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.ToString());
            }
        }

        /// <summary>
        /// Adds loyalty lines to the bill only when a precheck is stored for the order and is not
        /// null; returning null leaves the bill unchanged.
        /// </summary>
        public BillCheque BillChequePrint(Guid orderId)
        {
            PluginContext.Log.Info("BillChequePrint");
            // Both checks are needed, because OnServiceChequePrint stores the precheck result even
            // when it is null.
            if (LoyaProcessors.ProcessorsData.ContainsKey(orderId) && LoyaProcessors.ProcessorsData[orderId] != null)
            {
                var calculations = LoyaProcessors.ProcessorsData[orderId];

                // The discount arrives as a string with a dot separator. Swapping in the current
                // culture's separator lets decimal.Parse, which uses the current culture, read it.
                // Example: ResultSum 1000 and discount "150.50" in a comma culture give "150,50"
                // and then 150.50, so sum is 849.50. The 0.## format prints that as "849,5", and
                // the comma is turned back into a dot.
                var sum = PluginContext.Operations.GetOrderById(orderId).ResultSum - decimal.Parse(calculations.awards.discount
                                                                                                        .Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));

                var footer = new XElement("doc",
                                                new XElement("pair", new XAttribute("left", "Доступно бонусов для оплаты:"),
                                                                     new XAttribute("right", calculations.awards.allowBonusInCurrency)),
                                                new XElement("pair", new XAttribute("left", "Сумма бонусов к начислению:"),
                                                                     new XAttribute("right", calculations.awards.awardBonusInCurrency)),
                                                new XElement("pair", new XAttribute("left", calculations.results.FirstOrDefault(a => decimal
                                                                                                        .Parse(a.discount
                                                                                                                ?.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) ?? "0") > 0)?.campaign?.name ?? "Скидка Loya:"),
                                                                     new XAttribute("right", calculations.awards.discount)),
                                                new XElement("pair", new XAttribute("left", "Итого к оплате: "),
                                                                     new XAttribute("right", sum.ToString("0.##").Replace(",", ".")))
                                            );

                // One extra line is added for each stored gift, taken from the gift list saved
                // when gifts were added to the order.
                if (LoyaProcessors.Gifts.ContainsKey(orderId))
                    foreach (var gift in LoyaProcessors.Gifts[orderId])
                        footer.Add(new XElement("pair", new XAttribute("left", "Подарок:"), new XAttribute("right", gift.name)));

                return new BillCheque { AfterFooter = footer };
            }

            return null;
        }

        /// <summary>
        /// Finds a card number in the order's item comments, asks Loya for a precheck on the
        /// product items and stores it under the order id, replacing any earlier one. If the
        /// precheck offers gifts and the order is still New, it adds the gifts to the order and
        /// recalculates. The new precheck is then stored as both processor data and bonus data,
        /// along with the added gift list. Failures are logged and not rethrown.
        /// </summary>
        public void OnServiceChequePrint((IOrder, IOperationService, IViewManager) ctx)
        {
            PluginContext.Log.Info("OnServiceChequePrint");
            try
            {
                var order = ctx.Item1;
                var operations = ctx.Item2;

                // The as-cast yields null for items that are not product items; those are left out.
                List<IOrderProductItem> orderItems = order.Items.Select(a => a as IOrderProductItem)
                                                              .Where(a => a != null).ToList();

                // Only the comment's own Deleted flag and null are filtered. Comments on deleted
                // items are therefore still checked.
                var comments = orderItems.Select(a => a.Comment)
                                           .Where(a => a != null && !a.Deleted);

                string cardNumber = null;
                // The first comment that matches any card pattern wins, and later comments are not
                // checked.
                foreach (var item in comments)
                {
                    var result = CheckComment(item);
                    PluginContext.Log.Info("Result is " + (result ?? "null"));
                    if (result != null)
                    {
                        cardNumber = result;
                        break;
                    }
                }

                if (cardNumber == null)
                {
                    PluginContext.Log.Info("Нет комментария с картой");
                    return;
                }

                // Without a card comment the method has already returned, so a precheck is only
                // made for orders that carry a card number.
                var items = LoyaProcessors.ProductItems(orderItems);

                string rkGuid = Guid.NewGuid().ToString();
                RawCheck precheck = Loya.Precheck(rkGuid, order.Number.ToString(), cardNumber, null, items);
                // Dictionary.Add throws on an existing key, so any earlier entry is removed first.
                // A null precheck is stored too, which is why BillChequePrint checks for null.
                if (LoyaProcessors.ProcessorsData.ContainsKey(order.Id))
                    LoyaProcessors.ProcessorsData.Remove(order.Id);
                LoyaProcessors.ProcessorsData.Add(order.Id, precheck);


                if (precheck != null)
                {
                    // Gifts are added only while the order is New. In any other status only the
                    // first precheck is stored, and BonusData is not set by this method.
                    if (precheck.awards?.giftList?.Count > 0 && order.Status == OrderStatus.New)
                    {
                        PluginContext.Log.Info("Добавляем подарки");
                        

                        // AddGifts changes the order. The precheck is then re-run from the
                        // previous result, and the new result replaces the stored one.
                        var res = LoyaProcessors.AddGifts(order, operations, precheck);

                        precheck = Loya.Precheck(precheck);

                        if (LoyaProcessors.ProcessorsData.ContainsKey(order.Id))
                            LoyaProcessors.ProcessorsData.Remove(order.Id);
                        LoyaProcessors.ProcessorsData.Add(order.Id, precheck);

                        if (LoyaProcessors.Gifts.ContainsKey(order.Id))
                            LoyaProcessors.Gifts.Remove(order.Id);
                        LoyaProcessors.Gifts.Add(order.Id, res);

                        if (LoyaProcessors.BonusData.ContainsKey(order.Id))
                            LoyaProcessors.BonusData.Remove(order.Id);
                        // BonusData is read by CashChequePrint and OrderSplit. In this method it
                        // is set only on the gift path.
                        LoyaProcessors.BonusData.Add(order.Id, precheck);
                    }
                }
            }// try
            catch (PaymentActionFailedException pafe)
            {
                PluginContext.Log.Error(pafe.ToString());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Tries each pattern from Settings.Default.card_patterns in order against the comment
        /// text. It returns the first capture group of the first match. Null or empty text returns
        /// null at once, and null also means no pattern matched. A pattern that fails to compile
        /// throws in the Regex constructor, is logged and is skipped. Patterns are compiled again
        /// on every call.
        /// </summary>
        private static string CheckComment(IOrderCookingItemComment a)
        {
            PluginContext.Log.Info("Check comment " + a.Comment);
            if (string.IsNullOrEmpty(a.Comment))
                return null;
            foreach (var pattern in Settings.Default.card_patterns)
            {
                try
                {
                    PluginContext.Log.Info("Pattern is " + pattern);
                    var regex = new System.Text.RegularExpressions.Regex(pattern);
                    var result = regex.Match(a.Comment);
                    if (result.Success)
                    {
                        PluginContext.Log.Info(result.Groups[1].Value);
                        return result.Groups[1].Value;
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the content printed after a cash cheque, starting from the stored bonus data and
        /// coupons for the order. If neither is stored, it runs a card-less precheck over the
        /// non-deleted product items and their modifiers. With a precheck it records zero used
        /// bonus and discount plus any stored gifts, then runs PaymentTry and Confirm. It prints
        /// the awarded bonus and then the coupons, each after a page cut. Any exception is logged
        /// and null is returned instead of a CashCheque.
        /// </summary>
        public CashCheque CashChequePrint(Guid orderId)
        {
            try
            {
                // FirstOrDefault on a missing key yields a default pair whose Value is null.
                // Absent entries therefore read as null instead of throwing.
                var coupons = LoyaProcessors.Coupons.FirstOrDefault(a => a.Key == orderId).Value;
                var res = LoyaProcessors.BonusData.FirstOrDefault(a => a.Key == orderId).Value;
                var order = PluginContext.Operations.GetOrderById(orderId);


                if (res == null && coupons == null)
                {
                    var cookingitems = new List<Item>();
                    // Items and modifiers share one id sequence. For example, an item with two
                    // modifiers gets 1, its modifiers get 2 and 3, and the next item gets 4.
                    var counter = 0;
                    foreach (var item in order.Items.Select(a => a as IOrderProductItem).Where(a => a != null && !a.Deleted))
                    {
                        counter += 1;
                        // Prices and totals are sent as strings with at most two decimals and a
                        // dot separator, whatever the culture. For example, 12.50 in a comma
                        // culture formats as "12,5" and is sent as "12.5".
                        cookingitems.Add(new Item
                        {
                            sku = item.Product.Number,
                            id = counter,
                            quantity = item.Amount,
                            price = item.Product.Price.ToString("0.##").Replace(",", "."),
                            total = item.ResultSum.ToString("0.##").Replace(",", "."),
                            minTotal = "0",
                            weight = "piece"
                        });

                        // Each modifier becomes its own line right after its item, with the
                        // modifier product's own price and sum.
                        foreach (var part in item.AssignedModifiers)
                        {
                            counter += 1;
                            cookingitems.Add(new Item
                            {
                                sku = part.Product.Number,
                                id = counter,
                                quantity = part.Amount,
                                price = part.Product.Price.ToString("0.##").Replace(",", "."),
                                total = part.ResultSum.ToString("0.##").Replace(",", "."),
                                minTotal = "0",
                                weight = "piece"
                            });
                        } // part in item.AssignedModifiiers
                    }// item in orderitems

                    string rkGuid = Guid.NewGuid().ToString();
                    res = Loya.Precheck(rkGuid, order.Number.ToString(), null, null, cookingitems);
                }

                var footer = new XElement("doc");

                if (res != null)
                {

                    PluginContext.Log.Info("Начисление бонусов");
                    res.usedAwards = new RawCheckUserdAwards();
                    var sum = order.FullSum;

                    PluginContext.Log.InfoFormat("Cash: {0}", sum);

                    // The cash path reports no bonus or discount as spent. Only the stored gift
                    // list, when there is one, is passed as used.
                    res.usedAwards.usedBonusInCurrency = 0;
                    res.usedAwards.usedDiscount = 0;

                    if (LoyaProcessors.Gifts.ContainsKey(order.Id))
                        res.usedAwards.usedGiftList = LoyaProcessors.Gifts[order.Id];

                    var check = Loya.PaymentTry(res);

                    // A bonus block is added to the footer only when the payment result awards
                    // more than zero bonus.
                    if (check.awards.awardBonus > 0)
                    {
                        footer.Add(new XElement("line", "*"),
                                   new XElement("center", "Loya"),
                                   new XElement("pair", new XAttribute("left", "Начислено бонусов:"),
                                                        new XAttribute("right", check.awards.awardBonusInCurrency)),
                                   new XElement("line", "*"));
                    }

                    // Coupons from this payment attempt replace any stored for the order. If the
                    // attempt returns none, the stored coupons are printed.
                    if (check.awards?.coupons?.Count > 0)
                        coupons = check.awards.coupons;

                    Loya.Confirm(check);

                }

                if (coupons != null)
                    foreach (var coupon in coupons)
                    {
                        // A coupon without a barcode gets the same page cut, name and description
                        // lines, but no barcode element.
                        if (coupon.barcode != null)
                            footer.Add(
                                        new XElement("pagecut"),
                                        new XElement("center", coupon.name),
                                        new XElement("center", coupon.desc),
                                        new XElement("barcode", coupon.barcode ?? "")
                                       );
                        else
                            footer.Add(
                                        new XElement("pagecut"),
                                        new XElement("center", coupon.name),
                                        new XElement("center", coupon.desc)
                                       );
                    }


                // When there is neither a precheck nor coupons, the returned doc is empty.
                return new CashCheque { AfterCheque = footer };
            }
            catch (PaymentActionFailedException pafe)
            {
                PluginContext.Log.Error(pafe.ToString());
                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }


        /// <summary>
        /// Holds every registered handle. Only the constructor fills it, and Dispose empties it in
        /// reverse order.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions;
    }
}
