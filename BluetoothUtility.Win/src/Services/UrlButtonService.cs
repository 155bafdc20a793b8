/*
 * Hands out the support and register button models it was given at construction, unchanged. The
 * support model comes from the field named _urlButtonModel.
 */
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Models;

namespace BluetoothUtility.Win.Services
{
    internal class UrlButtonService : IUrlButtonService
    {
        private readonly UrlButtonModel _urlButtonModel;
        private readonly UrlButtonModel _registerButtonModel;

        public UrlButtonService(UrlButtonModel urlButtonModel, UrlButtonModel registerButtonModel)
        {
            _urlButtonModel = urlButtonModel;
            _registerButtonModel = registerButtonModel;
        }

        UrlButtonModel IUrlButtonService.SupportButtonModel => _urlButtonModel;

        UrlButtonModel IUrlButtonService.RegisterButtonModel => _registerButtonModel;
    }
}
