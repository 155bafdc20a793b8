/*
 * Resolves a device interface of type T through the Ninject resolution root. Positional arguments
 * are turned into named constructor arguments, matched against the first constructor that
 * reflection returns for T. Constructor parameters given no argument are left to the kernel's own
 * bindings.
 */
using System.Collections.Generic;
using System.Reflection;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using Ninject;
using Ninject.Parameters;
using Ninject.Syntax;

namespace DeviceLibrary.Win.DeviceInterfaces
{
    class DeviceInterfaceFactory : IDeviceInterfaceFactory
    {
        private readonly IResolutionRoot _binder;

        public DeviceInterfaceFactory(IResolutionRoot binder)
        {
            _binder = binder;
        }

        DeviceInterface IDeviceInterfaceFactory.Create<T>(params object[] parameters)
        {
            var constructorInfos = typeof (T).GetConstructors();
            var constructorParams = constructorInfos[0].GetParameters();

            var constructorArgParams = new List<IParameter>();

            // Stops at the first missing or null argument, so every later argument is dropped. For
            // example, Create<T>("id", null, x) passes only the first parameter by name.
            for (var i = 0; i < constructorParams.Length; i++)
            {
                if (parameters.Length <= i || parameters[i] == null)
                {
                    break;
                }

                constructorArgParams.Add(new ConstructorArgument(constructorParams[i].Name, parameters[i]));
            }

            return _binder.Get<T>(constructorArgParams.ToArray());
        }
    }
}
