namespace BluetoothUtility.Core.Interfaces
{
    /// <summary>
    /// Defines a service that allows for retrievall of view models
    /// </summary>
    public interface ILocator
    {
        /// <summary>
        /// Constrained to classes so that view models can be returned as references.
        /// </summary>
        T GetViewModel<T>() where T : class;
    }
}
