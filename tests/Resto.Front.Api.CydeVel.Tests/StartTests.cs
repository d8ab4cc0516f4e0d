/*
 * Covers start-up with the licence refused and the card-number filter. A refused start shuts the
 * plugin down with "Not inited", yet the two payment processors are still registered and no menu
 * button is added. Disposing twice after that start must not throw.
 */
using System.Linq;
using Resto.Front.Api.CydeVel.Properties;
using Xunit;

namespace Resto.Front.Api.CydeVel.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartIsRefusedByTheLicenceAndShutsDown()
        {
            using var host = new PluginHost();

            Assert.Equal("Not inited", PluginContext.ShutdownReason);
            // The refusal writes this number to the captured console output.
            Assert.Contains("21020418", host.Output);
            Assert.Equal(new[] { "LoyaBonus", "LoyaDiscount" }, LoyaProcessors.Processors.Select(p => p.PaymentSystemKey));
            Assert.Empty(host.Host.MenuButtons);
        }

        [Fact]
        public void StopAfterTheRefusedStartDisposesNothing()
        {
            using var host = new PluginHost();
            host.Plugin.Dispose();
            host.Plugin.Dispose();
        }

        [Fact]
        public void FilterTakesTheLongestGroupOrElseTheDigits()
        {
            using var host = new PluginHost();

            Assert.Equal("1000001", LoyaProcessors.Filter(";1000001=2512?"));
            // Of the digit groups 123456789, 12 and 2512, the longest is returned.
            Assert.Equal("123456789", LoyaProcessors.Filter("карта 123456789 ;12=2512?"));
            // Here the result joins the digits of both groups: "12" and "34" become "1234".
            Assert.Equal("1234", LoyaProcessors.Filter("12-34 a"));
            // Text without digits yields "".
            Assert.Equal("", LoyaProcessors.Filter("нет"));
        }
    }
}
