/*
 * Registers the PLC services in one of two ways: from a builder callback or from two configuration
 * sections. Both add the manager only if it is not already registered. For each PLC name they add
 * a singleton S7PlcCtrl built with that name and a named S7PlcItem options entry, and for each
 * scan name a named S7ScanOpt. The builder overload copies the fields from the builder's entries,
 * while the configuration overload binds each child section under the child's key as the name.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FenbeRen.Sharp7.Options
{
    public static class S7PlcServiceCollectionExtensions
    {
        private static IServiceCollection AddCommon(this IServiceCollection services)
        {
            services.TryAddSingleton<S7PlcMgr>();
            return services;
        }
        public static IServiceCollection AddS7PlcOptions(this IServiceCollection services,Action<S7PlcOptionsBuilder> configure)
        {
            AddCommon(services);

            //Build config
            var optionsBuilder = new S7PlcOptionsBuilder();
            // With a null callback no PLC or scan is registered, only the manager.
            if (configure is not null)
            {
                configure(optionsBuilder);
            }

            var plcItemsConfig = optionsBuilder.BuildPlcItems();
            foreach (var mapping in plcItemsConfig)
            {
                // Several S7PlcCtrl singletons are registered under the same service type; the
                // manager enumerates them and picks one by name. Each iteration captures its own
                // mapping, so each factory passes its own key as plcName.
                services.AddSingleton<S7PlcCtrl>(sp =>
                    ActivatorUtilities.CreateInstance<S7PlcCtrl>(sp, mapping.Key));

                services.AddOptions<S7PlcItem>(mapping.Key)
                    .Configure(item =>
                    {
                        item.IpAddr = mapping.Value.IpAddr;
                        item.Rack = mapping.Value.Rack;
                        item.Slot = mapping.Value.Slot;
                    });
            }


            var scanOptsConfig = optionsBuilder.BuildScanOptions();
            foreach (var scanOpt in scanOptsConfig)
            {
                services.AddOptions<S7ScanOpt>(scanOpt.Key)
                    .Configure(item =>
                    {
                        item.Enabled = scanOpt.Value.Enabled;
                        item.ScanInterval = scanOpt.Value.ScanInterval;
                        item.DevMsg_DB_INDEX = scanOpt.Value.DevMsg_DB_INDEX;
                        item.DevMsg_DB_OFFSET = scanOpt.Value.DevMsg_DB_OFFSET;
                        item.MstMsg_DB_INDEX = scanOpt.Value.MstMsg_DB_INDEX;
                        item.MstMsg_DB_OFFSET = scanOpt.Value.MstMsg_DB_OFFSET;
                    });
            }

            return services;
        }


        public static IServiceCollection AddS7PlcOptions(this IServiceCollection services,IConfiguration plcsConfig,IConfiguration plcScanConfig)
        {
            AddCommon(services);

            foreach (var plcItem in plcsConfig.GetChildren())
            {
                // The child key becomes the PLC name; for example, a child section "Plc1" yields a
                // controller named "Plc1" whose options are named "Plc1".
                services.AddSingleton<S7PlcCtrl>(sp =>
                    ActivatorUtilities.CreateInstance<S7PlcCtrl>(sp, plcItem.Key));

                services.AddOptions<S7PlcItem>(plcItem.Key)
                    .Bind(plcItem);
            }

            foreach (var scanOpt in plcScanConfig.GetChildren())
            {
                // Keys missing from a child section keep the class defaults; for example, a
                // section with no ScanInterval gets 500.
                services.AddOptions<S7ScanOpt>(scanOpt.Key).Bind(scanOpt);
            }

            return services;
        }
    }
}
