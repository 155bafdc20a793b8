using System;
using Logger.Core;

namespace Logger.log4net
{
    /// <summary>
    /// Logging backend over log4net: configures log4net from the application's config file (its
    /// &lt;log4net&gt; section) once, and hands out one <see cref="Log"/> per requested type.
    /// </summary>
    public class LogProvider : ILogProvider
    {
        private static readonly object ConfigureLock = new object();

        public LogProvider()
        {
            lock (ConfigureLock)
            {
                // A repository already configured (by an earlier provider or by the host) is left as it is.
                if (!global::log4net.LogManager.GetRepository().Configured)
                {
                    global::log4net.Config.XmlConfigurator.Configure();
                }
            }
        }

        public ILog GetLogger(Type type)
        {
            return new Log(global::log4net.LogManager.GetLogger(type));
        }

        public ILog GetLogger<T>()
        {
            return GetLogger(typeof(T));
        }
    }
}
