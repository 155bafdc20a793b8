/*
 * Refreshable tab view that reports whether switching tabs is allowed.
 */
namespace BluetoothUtility.Core.Interfaces
{
    public interface ITabView : IPresentation
    {
        bool SwitchTabAllowed();
    }
}
