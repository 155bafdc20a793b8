/*
 * Hands out loggers from whichever provider is assigned to the static Provider property.
 */
using System;






namespace Logger.Core

{
    public static class LogManager

    {

        public static ILogProvider Provider { get; set; }



        public static ILog GetLogger(Type type)

        {

            if (Provider != null)

            {

                return Provider.GetLogger(type);

            }



            // With no provider set, each call returns a new NullLog that discards all output.
            return new NullLog();

        }



        public static ILog GetLogger<T>()

        {

            return GetLogger(typeof(T));

        }

    }

}
