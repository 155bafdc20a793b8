/*
 * Supplies ILog instances for a type, given as argument or generic parameter.
 */
using System;






namespace Logger.Core

{
    public interface ILogProvider

    {

        ILog GetLogger(Type type);

        ILog GetLogger<T>();

    }

}
