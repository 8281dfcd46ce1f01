/*
 * Appends lines stamped with UTC time to one file in App_Data under the application's base folder,
 * creating that folder as needed, and can empty or read the file. The semaphore is static, so
 * appends from all instances, which are scoped, run one at a time; emptying and reading do not
 * wait for it. Reading gives null, not an empty array, when no file exists yet.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Logger
{
    /// <summary>
    /// Writes the plugin's debug lines to one log file under App_Data
    /// </summary>
    public class ZENDATRALogger
    {
        private static readonly SemaphoreSlim _fileLock = new(1, 1);

        public string GetLogFilePath()
        {
            return Path.Combine(AppContext.BaseDirectory, "App_Data", "ZENDATRA_AbandonedCartEmails.log");
        }

        public async Task LogMessageAsync(string message)
        {
            var path = GetLogFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await _fileLock.WaitAsync();
            try
            {
                await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC {message}{Environment.NewLine}");
            }
            finally
            {
                _fileLock.Release();
            }
        }

        public void ClearLogFile()
        {
            var path = GetLogFilePath();
            if (File.Exists(path))
                File.WriteAllText(path, string.Empty);
        }

        public async Task<byte[]> ReadAllBytesAsync()
        {
            var path = GetLogFilePath();
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }
    }
}
