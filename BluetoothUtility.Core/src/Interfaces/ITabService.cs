/*
 * Exposes the tab collection as an enumerable of TabModel items.
 */
using System.Collections.Generic;
using BluetoothUtility.Core.Models;

namespace BluetoothUtility.Core.Interfaces
{
    public interface ITabService
    {
        IEnumerable<TabModel> TabCollection { get; }
    }
}
