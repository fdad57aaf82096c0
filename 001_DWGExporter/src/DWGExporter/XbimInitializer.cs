/*
 * Registers the xbim toolkit with xbim's shared service container once per process.
 */
using Microsoft.Extensions.DependencyInjection;
using Xbim.Common.Configuration;

namespace DWGExporter
{
    internal static class XbimInitializer
    {
        private static readonly object SyncRoot = new object();
        private static bool _initialized;

        public static void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            // The inner check stops a thread that waited on the lock from configuring again. If
            // configuration throws, the flag stays false and the next call retries.
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    return;
                }

                XbimServices.Current.ConfigureServices(services =>
                {
                    services.AddXbimToolkit();
                });

                _initialized = true;
            }
        }
    }
}
