using System;
using System.IO;
using System.Linq;
using Resto.Front.Api.CydeVel.Properties;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;

// The tests share static state (PluginContext, LoyaProcessors, Storage, Loya): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.CydeVel.Tests
{
    /// <summary>
    /// The stand-in host with the plugin created in it (its licence refused), its products, payment
    /// types and cashier, and the loyalty stand-in at the plugin's server setting.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "cydevel-tests-" + Environment.ProcessId);
        public static readonly Guid BonusTypeId = new Guid("00000000-0000-0000-0000-00000000000b");
        public static readonly Guid DiscountTypeId = new Guid("00000000-0000-0000-0000-00000000000d");
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public PluginHost()
        {
            Console.SetOut(TextWriter.Synchronized(output));
            Host = new InMemoryHost(DataFolder);
            var sauce = new Product { Number = "901", Price = 50 };
            var dessert = new Product { Number = "900", Price = 350 };
            dessert.SimpleModifiers.Add(new SimpleModifier { Product = sauce, MinimumAmount = 1 });
            dessert.SimpleModifiers.Add(new SimpleModifier { Product = new Product { Number = "902", Price = 30 }, MinimumAmount = 0 });
            Host.Products.AddRange(new[] { new Product { Number = "1", Price = 700 }, new Product { Number = "2", Price = 200 },
                                           new Product { Number = "3", Price = 1200 }, dessert, sauce });
            Host.PaymentTypes.Add(new PaymentType { Id = BonusTypeId, Name = "Loya бонусы", PaymentSystemKey = "LoyaBonus" });
            Host.PaymentTypes.Add(new PaymentType { Id = DiscountTypeId, Name = "Loya скидка", PaymentSystemKey = "LoyaDiscount" });
            Host.PaymentTypes.Add(new PaymentType { Id = Guid.NewGuid(), Name = "Наличные", PaymentSystemKey = "" });
            Host.Users.Add(Cashier);
            Host.SignedIn = Cashier;
            PluginContext.SetServices(new ConsoleLog(), Host, Host, Host);
            Plugin = new CydeVel();
            foreach (var check in Storage.GetCheques())
                Storage.RemoveConfirmCheque(check.id);
            Loya = new LoyaServer.LoyaService(Settings.Default.server + "/");
        }

        public InMemoryHost Host { get; }
        public CydeVel Plugin { get; }
        public LoyaServer.LoyaService Loya { get; set; }
        /// <summary>The cashier signed in at the front; the host knows no other user.</summary>
        public User Cashier { get; } = new User { Pin = "1234" };
        public ViewManager View { get; } = new ViewManager();
        public ReceiptPrinter Printer { get; } = new ReceiptPrinter();
        public string Output => output.ToString();
        public static string DataFile => Path.Combine(DataFolder, "data.json");

        /// <summary>A New order of the given product numbers, the first line commented when a comment is given.</summary>
        public Order Order(string comment, params string[] products)
        {
            var order = new Order { Number = Host.Orders.Count + 1 };
            order.Guests.Add(new Guest());
            foreach (var number in products)
                order.Items.Add(new OrderProductItem { Product = Host.Products.First(p => p.Number == number), Amount = 1 });
            if (comment != null)
                order.Items[0].Comment = new CookingItemComment { Comment = comment };
            Host.Orders.Add(order);
            return order;
        }

        /// <summary>The host prints the kitchen ticket of the order.</summary>
        public void ServiceCheque(Order order) => Plugin.OnServiceChequePrint((order, Host, View));

        public void Dispose()
        {
            Loya.Dispose();
            Plugin.Dispose();
            Console.SetOut(console);
        }
    }
}
