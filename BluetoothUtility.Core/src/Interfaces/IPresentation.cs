namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines a common interface for overall UI elements that won't reside directly within
    /// ContentControls or other UI elements.
    /// </summary>
    public interface IPresentation
    {
        void UpdateView();
    }
}
