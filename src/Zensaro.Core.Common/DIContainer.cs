using System;
using System.Configuration;

namespace DIContainer
{
    /// <summary>
    /// Creates the type that the appSettings of the host name under a key.
    /// </summary>
    public static class ConfiguredTypes
    {
        public static object Create(string key)
        {
            // An unloadable type name throws because throwOnError is true; a missing key gives
            // null, which also throws. The type needs a public parameterless constructor.
            return Activator.CreateInstance(Type.GetType(ConfigurationManager.AppSettings[key], true));
        }
    }
}

namespace Zensaro
{
    /// <summary>
    /// Resolves the implementations that the configuration of the host names.
    /// </summary>
    public static class DIContainer
    {
        public static T Resolve<T>(string key)
        {
            return (T)global::DIContainer.ConfiguredTypes.Create(key);
        }
    }
}
