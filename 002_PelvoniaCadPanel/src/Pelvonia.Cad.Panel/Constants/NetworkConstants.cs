namespace Pelvonia.Cad.Panel.Constants;

internal static class NetworkConstants
{
    public const string HttpProtocol = "http://";
    public const string HttpsProtocol = "https://";
}
