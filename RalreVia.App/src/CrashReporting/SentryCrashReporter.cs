/*
 * Sends crash records to Sentry through the static SentrySdk. Initialize sets up the SDK once from
 * environment variables and keeps the returned handle. Capture and Flush do nothing until that
 * handle exists, and Shutdown flushes, disposes and clears it, so IsInitialized turns false again.
 */
using Sentry;

namespace RalreVia.App.CrashReporting
{
    public sealed class SentryCrashReporter : ICrashReporter
    {
        private const string DefaultDsn = "YOUR_SENTRY_DSN";

        private System.IDisposable _sentry;

        public bool IsInitialized => _sentry != null;

        public void Initialize()
        {
            if (_sentry != null)
            {
                return;
            }

            // The RALREVIA_SENTRY_DSN environment variable overrides the built-in DSN. A blank
            // result skips setup and leaves the reporter uninitialized.
            var dsn = System.Environment.GetEnvironmentVariable("RALREVIA_SENTRY_DSN") ?? DefaultDsn;
            if (string.IsNullOrWhiteSpace(dsn))
            {
                return;
            }

            _sentry = SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                // The release is "ralrevia-windows@" followed by the full version, a plus sign and
                // the build number. RALREVIA_SENTRY_ENVIRONMENT overrides the beta or production
                // environment chosen from AppVersion.IsBeta.
                options.Release = $"ralrevia-windows@{AppVersion.FullVersion}+{AppVersion.BuildNumber}";
                options.Environment = System.Environment.GetEnvironmentVariable("RALREVIA_SENTRY_ENVIRONMENT")
                    ?? (AppVersion.IsBeta ? "beta" : "production");
                // SDK debug output is on only when RALREVIA_SENTRY_DEBUG is exactly "1".
                options.Debug = string.Equals(
                    System.Environment.GetEnvironmentVariable("RALREVIA_SENTRY_DEBUG"),
                    "1",
                    System.StringComparison.OrdinalIgnoreCase);
                // Tells the SDK not to attach default personally identifying data to events.
                options.SendDefaultPii = false;
            });
        }

        public void Capture(CrashRecord record, System.Exception exception)
        {
            if (_sentry == null)
            {
                return;
            }

            // Metadata goes on as tags in this event's scope. The local record's file name, its
            // terminating flag and its UTC time in round-trip "O" format go in as extras.
            SentrySdk.CaptureException(exception, scope =>
            {
                SetRequiredTag(scope, "app.version", record.Metadata.AppVersion);
                SetRequiredTag(scope, "build.commit", record.Metadata.BuildCommit);
                SetRequiredTag(scope, "windows.version", record.Metadata.WindowsVersion);
                SetRequiredTag(scope, "framework", record.Metadata.FrameworkDescription);
                SetRequiredTag(scope, "process.arch", record.Metadata.ProcessArchitecture);
                SetRequiredTag(scope, "os.arch", record.Metadata.OSArchitecture);
                SetOptionalTag(scope, "active.window", record.Metadata.ActiveWindow);
                SetOptionalTag(scope, "active.controller", record.Metadata.ActiveController);
                SetOptionalTag(scope, "astro_sheet.page_type", record.Metadata.CurrentAstroSheetPageType);
                SetOptionalTag(scope, "main.panel", record.Metadata.SelectedMainPanel);
                SetOptionalTag(scope, "main.view_mode", record.Metadata.SelectedMainViewMode);
                SetRequiredTag(scope, "exception.source", record.Metadata.ExceptionSource);
                scope.SetExtra("local_crash_record", record.LocalFileName);
                scope.SetExtra("is_terminating", record.IsTerminating);
                scope.SetExtra("occurred_utc", record.Metadata.OccurredUtc.ToString("O"));
            });
        }

        private static void SetRequiredTag(Scope scope, string key, string value)
        {
            // Required tags are always set, using "unknown" for a null or blank value, while
            // optional tags are left out when blank.
            scope.SetTag(key, string.IsNullOrWhiteSpace(value) ? "unknown" : value);
        }

        private static void SetOptionalTag(Scope scope, string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                scope.SetTag(key, value);
            }
        }

        public void Flush(System.TimeSpan timeout)
        {
            if (_sentry == null)
            {
                return;
            }

            try
            {
                // Blocks the calling thread until queued events are sent or the timeout passes;
                // any failure is ignored.
                SentrySdk.FlushAsync(timeout).GetAwaiter().GetResult();
            }
            catch
            {
                // Local crash record is already written.
            }
        }

        public void Shutdown()
        {
            Flush(System.TimeSpan.FromSeconds(2));
            _sentry?.Dispose();
            _sentry = null;
        }
    }
}
