/*
 * Posts the plug-in's system name, version, saved serial number and current store URL to the
 * licence server under the action register, trial or status, and keeps the answer, the errors and
 * a debug line in the instance. Each request resets that state first, so the accessors describe
 * only the latest request. Of the getters, only GetLicenseStatusAsync, and
 * GetMessageAboutLicenceAsync through it, may send a request. Because the class is registered as
 * scoped, this cache lasts one scope.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    /// <summary>
    /// The plugin's licence client. It asks the licence server at the address of the host's configuration
    /// ("LicenseServer:Url") about the serial number and the store's URL: one request and one small JSON answer
    /// ({ "status", "storeUrl", "trialEnd", "error" }) per call. Without a granting answer the plugin is not licensed.
    /// </summary>
    public class TestDataPlugin
    {
        #region Fields

        /// <summary>
        /// One client serves all instances; the 10-second timeout surfaces as a
        /// TaskCanceledException, which AskAsync catches.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        private readonly IConfiguration _configuration;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly List<string> _errors = new();
        private LicenseAnswer _answer;
        private string _debug = string.Empty;

        #endregion

        #region Ctor

        public TestDataPlugin(IConfiguration configuration, ISettingService settingService, IStoreContext storeContext)
        {
            _configuration = configuration;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// The answer is read with JsonSerializerOptions.Web, so camelCase names such as status
        /// match these properties regardless of case, and absent fields stay null.
        /// </summary>
        private record LicenseAnswer(string Status, string StoreUrl, string TrialEnd, string Error);

        private async Task<LicenseAnswer> AskAsync(string action)
        {
            _errors.Clear();
            // Every call starts from NotRegistered with no errors, so any failure below leaves
            // that status.
            _answer = new LicenseAnswer(nameof(LicenseStatus.NotRegistered), null, null, null);
            var settings = await _settingService.LoadSettingAsync<AbandonedCartEmailsSettings>();
            var request = new { systemName = PluginLog.SystemName, version = PluginLog.ReleaseVersion, serialNumber = settings.SerialNumber ?? string.Empty, storeUrl = await GetCurrentStoreUrlAsync() };
            _debug = $"{DateTime.UtcNow:u} licence {action}: {JsonSerializer.Serialize(request)}";

            var serverUrl = _configuration["LicenseServer:Url"];
            // Without an address no request is sent, and the call ends with one error.
            if (string.IsNullOrEmpty(serverUrl))
            {
                _errors.Add("No licence server address is configured.");
                return _answer;
            }

            try
            {
                // The action is resolved against the address as a relative URI: a base path ending
                // in /api/ gives /api/status, while /api without the slash gives /status.
                using var response = await _httpClient.PostAsJsonAsync(new Uri(new Uri(serverUrl), action), request);
                var body = await response.Content.ReadAsStringAsync();
                _debug += $" => {(int)response.StatusCode} {body}";
                var answer = JsonSerializer.Deserialize<LicenseAnswer>(body, JsonSerializerOptions.Web);
                // A failing status code or a non-empty error records one error and keeps
                // NotRegistered; a success whose body is the JSON literal null records nothing and
                // also keeps it.
                if (!response.IsSuccessStatusCode || !string.IsNullOrEmpty(answer?.Error))
                    _errors.Add(answer?.Error ?? $"The licence server answered {(int)response.StatusCode}.");
                else if (answer != null)
                    _answer = answer;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                _debug += $" => failed: {exception.Message}";
                _errors.Add($"The licence server could not be reached: {exception.Message}");
            }

            return _answer;
        }

        private async Task<string> GetCurrentStoreUrlAsync()
        {
            // When there is no current store, the URL is empty.
            return (await _storeContext.GetCurrentStoreAsync())?.Url ?? string.Empty;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Registers the serial number of the settings for the store's URL
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            await AskAsync("register");
        }

        /// <summary>
        /// Asks for a trial period; true only when the server grants it
        /// </summary>
        public async Task<bool> RenewTrialPeriodAsync()
        {
            return (await AskAsync("trial")).Status == nameof(LicenseStatus.Trial) && !HasErrors();
        }

        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            // Asks the server only when no request has been made yet in this instance; later calls
            // reuse the last answer, including one left by a failure.
            var answer = _answer ?? await AskAsync("status");
            // Parsing ignores case, so "trial" gives Trial; a null or unknown status gives
            // NotRegistered.
            return Enum.TryParse<LicenseStatus>(answer.Status, true, out var status) ? status : LicenseStatus.NotRegistered;
        }

        public async Task<string> GetStoreUrlAsync()
        {
            // The server's URL is preferred; without an answer or that field, it falls back to the
            // current store's URL.
            return _answer?.StoreUrl ?? await GetCurrentStoreUrlAsync();
        }

        public string GetTrialPeriodEnd()
        {
            return _answer?.TrialEnd ?? string.Empty;
        }

        /// <summary>
        /// Says in one sentence what is wrong with the licence; empty when registered or in a granted trial
        /// </summary>
        public async Task<string> GetMessageAboutLicenceAsync()
        {
            return await GetLicenseStatusAsync() switch
            {
                LicenseStatus.Registered or LicenseStatus.Trial => string.Empty,
                LicenseStatus.TrialExpired => "The trial period has ended: enter a serial number on the settings page.",
                _ => "The plugin is not licensed: enter a serial number or extend the trial on the settings page."
            };
        }

        public bool HasErrors()
        {
            return _errors.Count > 0;
        }

        public IList<string> GetErrors()
        {
            // Returns the live list, which the next request clears.
            return _errors;
        }

        public string GetDebug()
        {
            return _debug;
        }

        #endregion
    }
}
