/*
 * Receives bill-cancel notifications through the subscription made in the CydeVel constructor. It
 * drops the cancelled order's stored precheck, bonus data and coupons from the static
 * LoyaProcessors dictionaries. Gifts stored for the order are left in place.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.CydeVel;
using Resto.Front.Api.UI;
using System;

namespace Resto.Front.Api.CydeVel
{
    public class BillCancelObserver : IObserver<(IOrder, Data.Security.IUser)>
    {
        public void OnNext((IOrder, Data.Security.IUser) ctx)
        {
            try
            {
                var order = ctx.Item1;
                PluginContext.Log.Info("Remove data from ProcessorsData");

                if (LoyaProcessors.ProcessorsData.ContainsKey(order.Id))
                    LoyaProcessors.ProcessorsData.Remove(order.Id);

                if (LoyaProcessors.BonusData.ContainsKey(order.Id))
                    LoyaProcessors.BonusData.Remove(order.Id);

                if (LoyaProcessors.Coupons.ContainsKey(order.Id))
                    LoyaProcessors.Coupons.Remove(order.Id);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
                // The failure is logged and then rethrown to the notification source, so the
                // caller still sees it.
                throw;
            }
        }

        public void OnError(Exception error)
        {
            PluginContext.Log.Info(error.ToString());
        }

        public void OnCompleted()
        {
            PluginContext.Log.Info("Completed");
        }
    }
}
