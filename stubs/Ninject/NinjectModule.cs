// Replacement for Ninject (not served by any registry): modules and the binding syntax the project calls.
using System;
using Ninject.Activation;
using Ninject.Syntax;

namespace Ninject.Modules
{
    /// <summary>
    /// A set of bindings loaded into a kernel.
    /// </summary>
    public interface INinjectModule
    {
        void OnLoad(IKernel kernel);
    }

    /// <summary>
    /// A module whose Load declares its bindings with Bind.
    /// </summary>
    public abstract class NinjectModule : INinjectModule
    {
        private StandardKernel _kernel;

        public void OnLoad(IKernel kernel)
        {
            _kernel = (StandardKernel)kernel;
            Load();
        }

        public abstract void Load();

        protected IBindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding(typeof(T));
            var syntax = new BindingSyntax<T>(_kernel, binding);
            syntax.ToSelf();
            _kernel.AddBinding(binding);
            return syntax;
        }
    }

    /// <summary>
    /// Fills in a binding.
    /// </summary>
    internal class BindingSyntax<T> : IBindingToSyntax<T>, IBindingInSyntax<T>
    {
        private readonly StandardKernel _kernel;
        private readonly Binding _binding;

        public BindingSyntax(StandardKernel kernel, Binding binding)
        {
            _kernel = kernel;
            _binding = binding;
        }

        public IBindingInSyntax<T> To<TImplementation>() where TImplementation : T
        {
            _binding.Factory = context => _kernel.Construct(typeof(TImplementation), context);
            return this;
        }

        public IBindingInSyntax<T> ToSelf()
        {
            _binding.Factory = context => _kernel.Construct(typeof(T), context);
            return this;
        }

        public IBindingInSyntax<T> ToProvider<TProvider>() where TProvider : IProvider
        {
            _binding.Factory = context => _kernel.Get<TProvider>().Create(context);
            return this;
        }

        public IBindingInSyntax<T> ToMethod(Func<IContext, T> method)
        {
            _binding.Factory = context => method(context);
            return this;
        }

        public void InSingletonScope()
        {
            _binding.IsSingleton = true;
        }
    }
}

namespace Ninject.Syntax
{
    /// <summary>
    /// Says what a service is bound to.
    /// </summary>
    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImplementation>() where TImplementation : T;

        IBindingInSyntax<T> ToSelf();

        IBindingInSyntax<T> ToProvider<TProvider>() where TProvider : IProvider;

        IBindingInSyntax<T> ToMethod(Func<IContext, T> method);
    }

    /// <summary>
    /// Says how long a bound instance lives (new per request unless told otherwise).
    /// </summary>
    public interface IBindingInSyntax<T>
    {
        void InSingletonScope();
    }
}
