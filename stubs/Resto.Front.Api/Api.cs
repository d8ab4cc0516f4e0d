// Stand-in for the host's plugin API (Resto.Front.Api): the point-of-sale front program is not
// to be had here. Only the types and members that the CydeVel plugin calls or implements, shaped
// by its calls; Host.cs beside this file is the plain in-memory host behind them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static ILog Log { get; private set; }
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static IIntegrationService Integration { get; private set; }
        /// <summary>The reason the plugin gave when it asked the host to unload it; null while it runs.</summary>
        public static string ShutdownReason { get; private set; }

        /// <summary>The host side sets its services here before it creates the plugin.</summary>
        public static void SetServices(ILog log, IOperationService operations, INotificationService notifications, IIntegrationService integration)
        {
            Log = log;
            Operations = operations;
            Notifications = notifications;
            Integration = integration;
            ShutdownReason = null;
        }

        /// <summary>
        /// Here this only records the reason and logs a warning, and the plugin goes on running;
        /// the real host unloads the plugin.
        /// </summary>
        public static void Shutdown(string reason)
        {
            ShutdownReason = reason;
            Log.Warn("Plugin shut down: " + reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    /// <summary>Notifications whose handler returns a document to print with the cheque.</summary>
    public interface IChequePrintingNotification<T>
    {
        IDisposable Subscribe(Func<Guid, T> handler);
    }

    public interface INotificationService
    {
        IChequePrintingNotification<CashCheque> CashChequePrinting { get; }
        IChequePrintingNotification<BillCheque> BillChequePrinting { get; }
        IObservable<(IOrder, IOperationService, IViewManager)> ServiceChequePrinted { get; }
        IObservable<(IOrder, IUser)> OrderBillCancelled { get; }
        IObservable<(IOrder, Guid[], IUser)> OrderSplittedByCashRegisters { get; }
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsSilently);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> action);
        IReadOnlyList<IProduct> GetActiveProducts();
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(IPaymentProcessor processor);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string source, TimeSpan timeout);
        ICredentials AuthenticateByPin(string pin);
        /// <summary>The credentials of the user acting at the front now.</summary>
        ICredentials GetCredentials();
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module the host checks before the plugin may register a payment system.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        string Number { get; }
        decimal Price { get; }
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class ProductExtensions
    {
        public static IReadOnlyList<ISimpleModifier> GetSimpleModifiers(this IProduct product)
        {
            // A product of any type other than the host's Product gets an empty list here, not the
            // modifiers the menu gives it.
            return (product as Host.Product)?.SimpleModifiers ?? new List<ISimpleModifier>();
        }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill
    }

    public interface IOrderGuest
    {
    }

    public interface IOrderItem
    {
    }

    public interface IOrderCookingItemComment
    {
        string Comment { get; }
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
        IOrderCookingItemComment Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IOrderGuest> Guests { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    /// <summary>Data a payment processor keeps between the steps of one payment.</summary>
    public interface IPaymentDataContext
    {
        T GetRollbackData<T>() where T : class;
        void SetRollbackData<T>(T data) where T : class;
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public string Result { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string FullCardTrack { get; set; }
    }

    public class BarcodeInputDialogResult : IInputDialogResult
    {
        public string Barcode { get; set; }
    }

    public class PhoneInputDialogResult : IInputDialogResult
    {
        public string PhoneNumber { get; set; }
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableNumericString { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        bool ShowYesNoPopup(string title, string message);
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>Changes to orders that the host applies only on SubmitChanges.</summary>
    public interface IEditSession
    {
        IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem item, IOrder order);
        void DeletePaymentItem(IPaymentItem item, IOrder order);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest);
        void AddOrderModifierItem(int amount, IProduct modifier, object modifierGroup, IOrder order, IOrderProductItem productItem);
    }
}
