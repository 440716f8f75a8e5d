/*
 * Builds the generic host with Windows service support and runs it. The host configuration is
 * stored in the static ConfigHelper inside ConfigureServices, which runs during Build, so it is in
 * place before the Worker hosted service starts.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TollXpertMonitoringService.Helper;

namespace TollXpertMonitoringService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((hostContext, services) =>
                {
                    ConfigHelper.Config.Configuration = hostContext.Configuration;
                    services.AddHostedService<Worker>();
                });
        }
    }
}
