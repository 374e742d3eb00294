using System.Net;

namespace Evtelio.Client
{
    public static class ProxyAuth
    {
        /// <summary>
        /// Gives the default proxy the user's default network credentials, when it has none.
        /// </summary>
        public static void AuthIfNeeded()
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            if (proxy != null && proxy.Credentials == null)
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
        }
    }
}
