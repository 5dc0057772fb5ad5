namespace Reflector.Common {

    internal sealed class ProductInfo {
        private static string productName;

        private static string productVersion;

        private static string companyName;

        private static string copyright;

        /// <summary>
        /// Each call overwrites all four values, so the most recent call wins; arguments are stored
        /// as given, null included.
        /// </summary>
        public static void Initialize(string name, string version, string company, string copyrightText) {
            ProductInfo.productName = name;
            ProductInfo.productVersion = version;
            ProductInfo.companyName = company;
            ProductInfo.copyright = copyrightText;
        }
    }
}
