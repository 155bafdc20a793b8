using BluetoothUtility.Core;
using BluetoothUtility.Core.Interfaces;
using Ninject;
using Ninject.Syntax;

namespace BluetoothUtility.Win.Source
{
    /// <summary>
    /// Hands out the view models from the kernel, with the lifetimes their bindings give.
    /// </summary>
    internal class ViewModelLocator : ILocator
    {
        /// <summary>
        /// The program's one presenter view model, once it has been handed out.
        /// </summary>
        private static PresenterViewModel _presenter;

        private readonly IResolutionRoot _resolutionRoot;

        public ViewModelLocator(IResolutionRoot resolutionRoot)
        {
            _resolutionRoot = resolutionRoot;
        }

        public T GetViewModel<T>() where T : class
        {
            var viewModel = _resolutionRoot.Get<T>();

            _presenter = viewModel as PresenterViewModel ?? _presenter;

            return viewModel;
        }

        /// <summary>
        /// Cleans up the presenter view model (its messenger registrations) at exit.
        /// </summary>
        public static void Cleanup()
        {
            _presenter?.Cleanup();

            _presenter = null;
        }
    }
}
