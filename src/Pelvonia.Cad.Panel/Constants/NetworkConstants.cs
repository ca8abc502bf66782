/*
 * Holds the plain and TLS URL scheme prefixes as string constants.
 */
namespace Pelvonia.Cad.Panel.Constants
{
    /// <summary>
    /// Network-related constants.
    /// </summary>
    internal static class NetworkConstants
    {
        public const string HttpProtocol = "http://";
        public const string HttpsProtocol = "https://";
    }
}
