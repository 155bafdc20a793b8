/*
 * Supplies IHttpClient instances so callers don't construct them directly.
 */
namespace DeviceLibrary.Win.Tools
{
    interface IHttpClientFactory
    {
        IHttpClient GetHttpClient();
    }
}
