/*
 * Adds the plugin's message to the admin system warnings whenever the plugin returns one.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
	/// <summary>
	/// Represents plugin event consumer
	/// </summary>
	public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
	{
		private readonly TestDataPlugin _plugin;

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="plugin">Plugin</param>
		public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
		{
			_plugin = plugin;
		}

		/// <summary>
		/// Handle event
		/// </summary>
		/// <param name="eventMessage">Event message</param>
		public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
		{
			// A null or empty message leaves the warnings list unchanged.
			var message = await _plugin.GetMessageAboutLicenceAsync();
			if (string.IsNullOrEmpty(message))
				return;

			// The text is prefixed with the plugin's system name, and DontEncode marks it to be
			// shown as given.
			eventMessage.SystemWarnings.Add(new SystemWarningModel
			{
				Level = SystemWarningLevel.CopyrightRemovalKey,
				Text = PluginLog.SystemName + $" Plugin: {message}",
				DontEncode = true
			});
		}
	}
}
