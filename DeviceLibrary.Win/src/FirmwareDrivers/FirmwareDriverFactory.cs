/*
 * Creates firmware drivers of type T in two ways. The parameterless overload uses Activator. The
 * other resolves T through Ninject, turning positional arguments into named constructor arguments,
 * matched against the first constructor that reflection returns. The result is cast to
 * IFirmwareDriver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DeviceLibrary.Core;
using DeviceLibrary.Core.DeviceInterfaces;
using Ninject;
using Ninject.Parameters;
using Ninject.Syntax;

namespace DeviceLibrary.Win.FirmwareDrivers
{
    class FirmwareDriverFactory : IFirmwareDriverFactory
    {
        private readonly IResolutionRoot _binder;

        public FirmwareDriverFactory(IResolutionRoot binder)
        {
            _binder = binder;
        }

        IFirmwareDriver IFirmwareDriverFactory.GetFirmwareDriver<T>()
        {
            // Needs a public parameterless constructor on T and bypasses the Ninject bindings
            // entirely.
            return (IFirmwareDriver)Activator.CreateInstance<T>();
        }

        IFirmwareDriver IFirmwareDriverFactory.GetFirmwareDriver<T>(params object[] parameters)
        {
            var constructorInfos = typeof(T).GetConstructors();
            var constructorParams = constructorInfos[0].GetParameters();

            var constructorArgParams = new List<IParameter>();

            // Arguments are paired with constructor parameters by position and stop at the first
            // missing or null one. For example, ("id", null) names only the first parameter, and
            // the rest come from the kernel.
            for (var i = 0; i < constructorParams.Length; i++)
            {
                if (parameters.Length <= i || parameters[i] == null)
                {
                    break;
                }

                constructorArgParams.Add(new ConstructorArgument(constructorParams[i].Name, parameters[i]));
            }

            return (IFirmwareDriver)_binder.Get<T>(constructorArgParams.ToArray());
        }
    }
}
