using BluetoothUtility.Core.Models;

namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines the interface for exposure of UrlButtonModels for registration and support
    /// </summary>
    public interface IUrlButtonService
    {
        /// <summary>
        /// Both models drive buttons that open support and registration links.
        /// </summary>
        UrlButtonModel SupportButtonModel { get; }
        UrlButtonModel RegisterButtonModel { get; }
    }
}
