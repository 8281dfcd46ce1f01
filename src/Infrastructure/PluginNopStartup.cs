/*
 * Adds the plug-in's services to the host's container when ConfigureServices is called. All of
 * them are scoped, so each scope gets its own instances, and the licence answer and errors kept in
 * TestDataPlugin last only one scope.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Logger;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Infrastructure
{
    /// <summary>
    /// Registers the plugin's services
    /// </summary>
    public class PluginNopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IAbandonedCartItemService, AbandonedCartItemService>();
            services.AddScoped<IAbandonedCartEmailSender, AbandonedCartEmailSender>();
            services.AddScoped<ZENDATRALogger>();
            services.AddScoped<TestDataPlugin>();
        }
    }
}
