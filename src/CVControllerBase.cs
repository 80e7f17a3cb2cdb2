/*
 * Gives API controllers the request's WebSessionInfo, taken from the service container when the
 * controller is built, and access to the shared CommServe. GetConvertParameter reads a
 * query-string value and converts it to the requested type. Its defaulting overload wraps the
 * throwing one.
 */
using System;
using System.Globalization;
using CommServeHost;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Controllers
{
    public abstract class CVControllerBase : ControllerBase
    {
        protected CVControllerBase(IServiceProvider serviceProvider)
        {
            // GetRequiredService throws if WebSessionInfo is not registered. Program registers it
            // as scoped, so this instance is the same one WebSessionInfo.Current returns during
            // the request.
            WebSessionInfo = serviceProvider.GetRequiredService<WebSessionInfo>();
        }

        protected WebSessionInfo WebSessionInfo { get; }

        /// <summary>
        /// Reads the static CommServe.Current on each access, so it sees the object Program.Main
        /// stored there at startup.
        /// </summary>
        protected CommServe CommServRef => CommServe.Current;

        // The query-string value converted to T; throws when it is missing or does not convert.
        protected T GetConvertParameter<T>(string name, string caller)
        {
            string value = Request.Query[name];
            if (value == null)
            {
                throw new ArgumentException($"{caller}: parameter {name} is missing");
            }

            try
            {
                // The invariant culture makes "1.5" parse the same whatever the server locale. A
                // value such as "abc" for int makes ChangeType throw, and that exception is
                // rewrapped below with the parameter name.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"{caller}: parameter {name} is not a valid {typeof(T).Name}: {value}", ex);
            }
        }

        protected T GetConvertParameter<T>(string name, T defaultValue, string caller)
        {
            // A missing parameter and an unconvertible one both surface as ArgumentException, so
            // either case yields defaultValue.
            try
            {
                return GetConvertParameter<T>(name, caller);
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }
    }
}
