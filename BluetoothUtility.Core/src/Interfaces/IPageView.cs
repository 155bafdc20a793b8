namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// A page shown inside the main window's content area.
    /// </summary>
    public interface IPageView : IPresentation
    {
    }
}
