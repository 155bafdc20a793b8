namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Marks the view model behind a top-level window.
    /// </summary>
    public interface IWindowView
    {
    }
}
