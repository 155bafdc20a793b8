/*
 * Pairs each of two resource-library labels with a view model fetched from the locator and an
 * animation name, then hands the list out through ITabService.
 */
using System.Collections.Generic;
using BluetoothUtility.Core;
using BluetoothUtility.Core.Interfaces;
using BluetoothUtility.Core.Models;
using BluetoothUtility.ResourceLibrary.Resources;

namespace BluetoothUtility.Win.Services
{
    /// <summary>
    /// Builds the fixed tab list once at construction; the order of the list sets the order of the
    /// tabs.
    /// </summary>
    internal class TabService : ITabService
    {
        private readonly IEnumerable<TabModel> _tabCollection;

        /// <summary>
        /// Both view models are fetched here, once, so each tab keeps the instance the locator
        /// returned at construction.
        /// </summary>
        public TabService(ILocator vmLocator)
        {
            _tabCollection = new List<TabModel>
            {
                new TabModel
                {
                    ButtonContent = MainResource.DEV_001_02,
                    ViewToLoad = vmLocator.GetViewModel<DeviceSettingsViewModel>(),
                    AnimationName = "TabSwitchToDetails"
                },
                new TabModel
                {
                    ButtonContent = MainResource.DEV_001_03,
                    ViewToLoad = vmLocator.GetViewModel<FirmwareViewModel>(),
                    AnimationName = "TabSwitchToFirmware"
                }
            };
        }

        /// <summary>
        /// Explicit implementation: the list is reachable only through an ITabService reference,
        /// not through a TabService variable.
        /// </summary>
        IEnumerable<TabModel> ITabService.TabCollection => _tabCollection;
    }
}
