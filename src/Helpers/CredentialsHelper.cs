/*
 * Obtains credentials by authenticating the constant PIN through the plugin context's operations.
 */
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.CydeVel.Helpers
{
    internal static class CredentialsHelper
    {
        private const string Pin = "PIN_PLACEHOLDER";

        public static ICredentials GetCredentials()
        {
            // Each call authenticates again; the result is not cached.
            return PluginContext.Operations.AuthenticateByPin(Pin);
        }
    }
}
