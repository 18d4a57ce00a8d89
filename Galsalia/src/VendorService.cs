using System.Configuration;

namespace CalraDex {
    /// <summary>
    /// The address of the vendor's online services (account, updates, products, reporting): the
    /// ServiceUrl setting in Galsalia.exe.config, else the portal the code names.
    /// </summary>
    internal static class VendorService {
        internal static readonly string Url = (ConfigurationManager.AppSettings["ServiceUrl"] ?? "https://portal.example").TrimEnd('/');
    }
}
