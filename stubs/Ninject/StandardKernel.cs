// Replacement for Ninject (not served by any registry): the kernel, its bindings and the resolution the
// project calls. Bound services resolve through their binding; IKernel/IResolutionRoot resolve to the
// kernel; concrete classes (internal ones too) bind to themselves; the constructor with the most parameters
// that can all be satisfied is used, parameters coming from ConstructorArguments (by name), then bindings,
// then their default value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ninject.Activation;
using Ninject.Modules;
using Ninject.Parameters;
using Ninject.Syntax;

namespace Ninject
{
    /// <summary>
    /// The kernel: holds the bindings and resolves services.
    /// </summary>
    public interface IKernel : IResolutionRoot
    {
    }

    /// <summary>
    /// Raised when a service cannot be resolved.
    /// </summary>
    public class ActivationException : Exception
    {
        public ActivationException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A kernel loaded with the given modules.
    /// </summary>
    public class StandardKernel : IKernel
    {
        private readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();

        public StandardKernel(params INinjectModule[] modules)
        {
            foreach (var module in modules)
            {
                module.OnLoad(this);
            }
        }

        internal void AddBinding(Binding binding)
        {
            lock (_bindings)
            {
                _bindings[binding.Service] = binding;
            }
        }

        public T Get<T>(params IParameter[] parameters)
        {
            return (T)Resolve(typeof(T), parameters);
        }

        public T TryGet<T>(params IParameter[] parameters)
        {
            try
            {
                return (T)Resolve(typeof(T), parameters);
            }
            catch (ActivationException)
            {
                return default(T);
            }
        }

        private Binding FindBinding(Type service)
        {
            lock (_bindings)
            {
                Binding binding;
                return _bindings.TryGetValue(service, out binding) ? binding : null;
            }
        }

        private bool CanResolve(Type service)
        {
            return service == typeof(IKernel) || service == typeof(IResolutionRoot) || FindBinding(service) != null || IsSelfBindable(service);
        }

        private static bool IsSelfBindable(Type type)
        {
            return type.IsClass && !type.IsAbstract && type != typeof(string) && !type.ContainsGenericParameters;
        }

        internal object Resolve(Type service, IParameter[] parameters)
        {
            if (service == typeof(IKernel) || service == typeof(IResolutionRoot))
            {
                return this;
            }

            var context = new Context(this, parameters);
            var binding = FindBinding(service);
            object instance;
            if (binding != null)
            {
                instance = binding.Activate(context);
            }
            else if (IsSelfBindable(service))
            {
                instance = Construct(service, context);
            }
            else
            {
                throw new ActivationException("No binding is registered for " + service.FullName + ".");
            }

            if (instance == null)
            {
                throw new ActivationException("The binding for " + service.FullName + " gave null.");
            }

            return instance;
        }

        internal object Construct(Type type, Context context)
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => context.Find(p.Name) != null || p.HasDefaultValue || CanResolve(p.ParameterType)));
            if (constructor == null)
            {
                throw new ActivationException("No constructor of " + type.FullName + " can be satisfied.");
            }

            var arguments = constructor.GetParameters().Select(p =>
            {
                var parameter = context.Find(p.Name);
                if (parameter != null)
                {
                    return parameter.GetValue(context);
                }

                return !CanResolve(p.ParameterType) ? p.DefaultValue : Resolve(p.ParameterType, new IParameter[0]);
            }).ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e)
            {
                throw new ActivationException("Activating " + type.FullName + " failed.", e.InnerException);
            }
        }
    }

    /// <summary>
    /// One service's binding: how it is built and whether the result is shared.
    /// </summary>
    internal class Binding
    {
        private readonly object _lock = new object();
        private object _instance;

        public Binding(Type service)
        {
            Service = service;
        }

        public Type Service { get; private set; }

        public Func<Context, object> Factory { get; set; }

        public bool IsSingleton { get; set; }

        public object Activate(Context context)
        {
            if (!IsSingleton)
            {
                return Factory(context);
            }

            lock (_lock)
            {
                return _instance ?? (_instance = Factory(context));
            }
        }
    }

    /// <summary>
    /// One resolution request.
    /// </summary>
    internal class Context : IContext
    {
        private readonly IParameter[] _parameters;

        public Context(StandardKernel kernel, IParameter[] parameters)
        {
            Kernel = kernel;
            _parameters = parameters ?? new IParameter[0];
        }

        public IKernel Kernel { get; private set; }

        public IParameter Find(string name)
        {
            return _parameters.FirstOrDefault(p => p.Name == name);
        }
    }
}

namespace Ninject.Syntax
{
    /// <summary>
    /// Resolves services.
    /// </summary>
    public interface IResolutionRoot
    {
        /// <summary>
        /// The service; throws ActivationException when it cannot be resolved.
        /// </summary>
        T Get<T>(params IParameter[] parameters);

        /// <summary>
        /// The service, or null when it cannot be resolved or its binding gives null.
        /// </summary>
        T TryGet<T>(params IParameter[] parameters);
    }
}

namespace Ninject.Parameters
{
    /// <summary>
    /// A value handed to the activation of a service.
    /// </summary>
    public interface IParameter
    {
        string Name { get; }

        object GetValue(IContext context);
    }

    /// <summary>
    /// A value for the constructor parameter of that name.
    /// </summary>
    public class ConstructorArgument : IParameter
    {
        private readonly object _value;

        public ConstructorArgument(string name, object value)
        {
            Name = name;
            _value = value;
        }

        public string Name { get; private set; }

        public object GetValue(IContext context)
        {
            return _value;
        }
    }
}

namespace Ninject.Activation
{
    /// <summary>
    /// The request being resolved.
    /// </summary>
    public interface IContext
    {
        IKernel Kernel { get; }
    }

    /// <summary>
    /// Builds instances of a service.
    /// </summary>
    public interface IProvider
    {
        Type Type { get; }

        object Create(IContext context);
    }

    public interface IProvider<T> : IProvider
    {
    }

    /// <summary>
    /// A provider written as one typed method.
    /// </summary>
    public abstract class Provider<T> : IProvider<T>
    {
        public Type Type
        {
            get { return typeof(T); }
        }

        public object Create(IContext context)
        {
            return CreateInstance(context);
        }

        protected abstract T CreateInstance(IContext context);
    }
}
