/*
 * Builds an interaction of type T by reflection, passing the caller's parameter and the HTTP
 * client factory. T needs a public constructor taking those two arguments in that order, and the
 * cast throws if T doesn't implement IUPnPInteraction.
 */
using System;
using DeviceLibrary.Win.Tools;

namespace DeviceLibrary.Win.UPnP
{
    internal class UPnPInteractionFactory : IUPnPInteractionFactory
    {
        private readonly IHttpClientFactory _clientFactory;

        public UPnPInteractionFactory(IHttpClientFactory httpClientFactory)
        {
            _clientFactory = httpClientFactory;
        }

        IUPnPInteraction IUPnPInteractionFactory.GetUPnPInteractor<T>(object parameter)
        {
            return (IUPnPInteraction) Activator.CreateInstance(typeof (T), parameter, _clientFactory);
        }
    }
}
