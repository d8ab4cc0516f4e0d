// Stand-in for the point-of-sale front program that loads the plugin: a plain in-memory host
// behind the API of Api.cs. It keeps orders, products, payment types and users (one of them signed
// in), applies edit sessions on SubmitChanges, logs to the console and keeps what it shows and
// prints for reading.
// There is no licence server here, so RegisterPaymentSystem always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public class ConsoleLog : ILog
    {
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void Warn(string message) => Console.WriteLine("WARN  " + message);
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }

    public class InMemoryHost : IOperationService, INotificationService, IIntegrationService
    {
        private readonly string dataFolder;

        public InMemoryHost(string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
        }

        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<User> Users { get; } = new List<User>();
        public User SignedIn { get; set; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();
        public Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> MenuButtons { get; } = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();

        public string GetDataStorageDirectoryPath() => dataFolder;

        public IChequePrintingNotification<CashCheque> CashChequePrinting { get; } = new ChequePrinting<CashCheque>();
        public IChequePrintingNotification<BillCheque> BillChequePrinting { get; } = new ChequePrinting<BillCheque>();
        public Subject<(IOrder, IOperationService, IViewManager)> ServiceChequePrinted { get; } = new Subject<(IOrder, IOperationService, IViewManager)>();
        public Subject<(IOrder, IUser)> OrderBillCancelled { get; } = new Subject<(IOrder, IUser)>();
        public Subject<(IOrder, Guid[], IUser)> OrderSplittedByCashRegisters { get; } = new Subject<(IOrder, Guid[], IUser)>();
        IObservable<(IOrder, IOperationService, IViewManager)> INotificationService.ServiceChequePrinted => ServiceChequePrinted;
        IObservable<(IOrder, IUser)> INotificationService.OrderBillCancelled => OrderBillCancelled;
        IObservable<(IOrder, Guid[], IUser)> INotificationService.OrderSplittedByCashRegisters => OrderSplittedByCashRegisters;

        /// <summary>No licence server can be reached, so the plugin's licence module is refused.</summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsSilently)
        {
            var module = processor.GetType().Assembly.GetTypes()
                .Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>()).FirstOrDefault(a => a != null);
            throw new LicenseRestrictionException(string.Format("Licence module {0} is not granted: no licence server answered.", module?.ModuleId));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> action)
        {
            MenuButtons.Add(caption, action);
            return Disposable.Create(() => MenuButtons.Remove(caption));
        }

        public IReadOnlyList<IProduct> GetActiveProducts() => Products;

        public IOrder GetOrderById(Guid orderId) => Orders.First(o => o.Id == orderId);

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor processor) =>
            PaymentTypes.Where(t => processor != null && t.PaymentSystemKey == processor.PaymentSystemKey).ToList();

        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => ErrorMessages.Add(message);

        public void AddNotificationMessage(string message, string source, TimeSpan timeout) => NotificationMessages.Add(message);

        public ICredentials AuthenticateByPin(string pin) =>
            Users.FirstOrDefault(u => u.Pin == pin) ?? throw new UnauthorizedAccessException("Unknown PIN");

        public ICredentials GetCredentials() => SignedIn ?? throw new UnauthorizedAccessException("No user signed in");

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession session)
        {
            if (!Users.Contains(credentials as User))
                throw new UnauthorizedAccessException("Unknown user");
            ((EditSession)session).Changes.ForEach(change => change());
        }
    }

    public class ChequePrinting<T> : IChequePrintingNotification<T>
    {
        /// <summary>
        /// Handlers are only added here and removed on dispose, and nothing in this stub ever calls
        /// them. So no cheque gets the document a handler returns, unlike the front program, which
        /// calls its handlers while it prints the cheque.
        /// </summary>
        private readonly List<Func<Guid, T>> handlers = new List<Func<Guid, T>>();

        public IDisposable Subscribe(Func<Guid, T> handler)
        {
            handlers.Add(handler);
            return Disposable.Create(() => handlers.Remove(handler));
        }
    }

    public class EditSession : IEditSession
    {
        public List<System.Action> Changes { get; } = new List<System.Action>();

        public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order)
        {
            var item = new PaymentItem { Type = type, Sum = sum };
            Changes.Add(() => ((Order)order).Payments.Add(item));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem item, IOrder order) =>
            Changes.Add(() => ((PaymentItem)item).Sum = sum);

        public void DeletePaymentItem(IPaymentItem item, IOrder order) =>
            Changes.Add(() => ((Order)order).Payments.Remove((PaymentItem)item));

        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest)
        {
            var item = new OrderProductItem { Product = product, Amount = amount };
            Changes.Add(() => ((Order)order).Items.Add(item));
            return item;
        }

        public void AddOrderModifierItem(int amount, IProduct modifier, object modifierGroup, IOrder order, IOrderProductItem productItem) =>
            Changes.Add(() => ((OrderProductItem)productItem).AssignedModifiers.Add(new OrderModifierItem { Product = modifier, Amount = amount }));
    }

    public class Product : IProduct
    {
        public string Number { get; set; }
        public decimal Price { get; set; }
        public List<ISimpleModifier> SimpleModifiers { get; } = new List<ISimpleModifier>();
    }

    public class SimpleModifier : ISimpleModifier
    {
        public IProduct Product { get; set; }
        public int MinimumAmount { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public class User : IUser, ICredentials
    {
        public string Pin { get; set; }
    }

    public class Guest : IOrderGuest
    {
    }

    public class CookingItemComment : IOrderCookingItemComment
    {
        public string Comment { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Product.Price * Amount;
    }

    /// <summary>An order line that is not a product line, such as a compound dish.</summary>
    public class OrderCompoundItem : IOrderItem
    {
    }

    public class OrderProductItem : IOrderProductItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Product.Price * Amount;
        public bool Deleted { get; set; }
        public IOrderCookingItemComment Comment { get; set; }
        public List<OrderModifierItem> AssignedModifiers { get; } = new List<OrderModifierItem>();
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<OrderProductItem> Items { get; } = new List<OrderProductItem>();
        public List<OrderCompoundItem> CompoundItems { get; } = new List<OrderCompoundItem>();
        public List<Guest> Guests { get; } = new List<Guest>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
        /// <summary>The host grants no discounts of its own, so both sums are the lines with their modifiers.</summary>
        public decimal ResultSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum + i.AssignedModifiers.Sum(m => m.ResultSum));
        public decimal FullSum => ResultSum;
        IReadOnlyList<IOrderItem> IOrder.Items => Items.Concat<IOrderItem>(CompoundItems).ToList();
        IReadOnlyList<IOrderGuest> IOrder.Guests => Guests;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        private object rollbackData;
        public T GetRollbackData<T>() where T : class => rollbackData as T;
        public void SetRollbackData<T>(T data) where T : class => rollbackData = data;
    }

    /// <summary>Answers the plugin's dialogs with what the host side set beforehand.</summary>
    public class ViewManager : IViewManager
    {
        public IInputDialogResult InputAnswer { get; set; }
        public bool YesNoAnswer { get; set; }
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings) => InputAnswer;
        public bool ShowYesNoPopup(string title, string message) => YesNoAnswer;
    }

    public class ReceiptPrinter : IReceiptPrinter
    {
        public List<XElement> Printed { get; } = new List<XElement>();

        public void Print(ReceiptSlip slip)
        {
            Console.WriteLine(slip.Doc);
            Printed.Add(slip.Doc);
        }
    }
}
