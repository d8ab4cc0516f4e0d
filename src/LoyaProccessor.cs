/*
 * Lets the front-office payment API drive loyalty payments. LoyaBonus and LoyaDiscount differ only
 * in the key and name they report. Both inherit every operation from LoyaProccessor, which
 * forwards CollectData, OnPaymentAdded and Pay to the static LoyaProcessors methods. Any exception
 * from those calls is logged, and exceptions other than PaymentActionFailedException are turned
 * into one carrying the same message, so the host sees a single failure type. Silent payment and
 * return without an order throw NotSupportedException.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.CydeVel
{
    /// <summary>
    /// The key and the name returned here are the same string.
    /// </summary>
    public sealed class LoyaBonus : LoyaProccessor
    {
        public override string PaymentSystemKey
        {
            get
            {
                return "LoyaBonus";
            }
        }

        public override string PaymentSystemName
        {
            get
            {
                return "LoyaBonus";
            }
        }
    }

    public sealed class LoyaDiscount : LoyaProccessor
    {
        public override string PaymentSystemKey
        {
            get
            {
                return "LoyaDiscount";
            }
        }

        public override string PaymentSystemName
        {
            get
            {
                return "LoyaDiscount";
            }
        }
    }
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it across an application domain
    /// boundary, and implements IPaymentProcessor.
    /// </summary>
    public class LoyaProccessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lifetime, so the object is not
        /// disconnected when a lease would otherwise expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public virtual string PaymentSystemKey
        {
            get
            {
                return "";
            }
        }

        public virtual string PaymentSystemName
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Logs every failure; a PaymentActionFailedException is rethrown as it is, while any other
        /// exception is replaced by a PaymentActionFailedException built from its message, which
        /// drops the original stack trace from what the host receives.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                LoyaProcessors.CollectData(orderId, paymentTypeId, cashier, printer, viewManager, context);
            }
            catch (PaymentActionFailedException e)
            {
                PluginContext.Log.Error(e.ToString());
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void Dispose()
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                LoyaProcessors.OnPaymentAdded(order, paymentItem, cashier, operationService, printer, viewManager, context);
            }
            catch (PaymentActionFailedException e)
            {
                PluginContext.Log.Error(e.ToString());
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Forwards to LoyaProcessors.Pay with the same logging and exception handling as
        /// CollectData.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                LoyaProcessors.Pay(sum, order, paymentItem, transactionId, cashier, printer, viewManager, context);
            }
            catch (PaymentActionFailedException e)
            {
                PluginContext.Log.Error(e.ToString());
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
		
		/// <summary>
		/// Allows every edit of a payment before it is processed, without checking anything.
		/// </summary>
		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			return true;
		}
		
		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
		{
			throw new NotSupportedException();
		}
		
		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			throw new NotSupportedException();
		}
		
		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			throw new NotSupportedException();
		}
		
		/// <summary>
		/// Always reports that silent payment is unavailable, which matches PaySilently throwing.
		/// </summary>
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
		{
			return false;
		}
    }
}
