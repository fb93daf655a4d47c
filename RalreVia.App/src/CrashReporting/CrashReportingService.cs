/*
 * Installs a process-wide crash handler that, once initialized with the WPF application, listens
 * for unhandled dispatcher, AppDomain and unobserved task exceptions. Each caught exception
 * becomes a crash record with version, runtime and UI-state metadata. The record is written to the
 * local store first and sent to the reporter only while the send-crash-reports setting is on. A
 * shared lock guards the initialized and capturing flags, and failures during capture are
 * swallowed so they cannot raise a second crash.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace RalreVia.App.CrashReporting
{
    public sealed class CrashReportingService
    {
        public static CrashReportingService shared { get; } = new CrashReportingService();

        private readonly object _syncRoot = new object();
        private readonly CrashRecordStore _recordStore = new CrashRecordStore();
        private readonly ICrashReporter _reporter = new SentryCrashReporter();
        private System.Windows.Application _application;
        private bool _initialized;
        private bool _isCapturing;

        private CrashReportingService()
        {
        }

        /// <summary>
        /// Only the first call has any effect. The flag is set under the lock so concurrent calls
        /// cannot subscribe the handlers twice, while the subscriptions themselves run outside it.
        /// </summary>
        public void Initialize(System.Windows.Application application)
        {
            lock (_syncRoot)
            {
                if (_initialized)
                {
                    return;
                }
                _initialized = true;
                _application = application;
            }

            application.DispatcherUnhandledException += Application_DispatcherUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            // The reporter is set up right away when uploads are allowed. Otherwise Capture tries
            // again on each crash, so turning the setting on later still enables uploads.
            EnsureReporterInitializedIfAllowed();
        }

        public void Shutdown()
        {
            var application = _application;
            if (application != null)
            {
                application.DispatcherUnhandledException -= Application_DispatcherUnhandledException;
            }
            System.AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            _reporter.Shutdown();
        }

        /// <summary>
        /// Public so other code can apply the same test; it matches only Win32 errors whose native
        /// code equals ErrorClassHasWindows.
        /// </summary>
        public static bool IsRecoverableWindowClassTeardownFailure(System.Exception exception)
        {
            return exception is Win32Exception win32Exception
                && win32Exception.NativeErrorCode == ErrorClassHasWindows;
        }

        private const int ErrorClassHasWindows = 1412;

        private void Application_DispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // A teardown failure of this kind is recorded as non-terminating and marked handled so
            // the app keeps running. Any other dispatcher exception is recorded as terminating and
            // left unhandled.
            var recoverableTeardownFailure = IsRecoverableWindowClassTeardownFailure(e.Exception);
            Capture(e.Exception, "DispatcherUnhandledException", !recoverableTeardownFailure);
            if (recoverableTeardownFailure)
            {
                e.Handled = true;
            }
        }

        private void CurrentDomain_UnhandledException(
            object sender,
            System.UnhandledExceptionEventArgs e)
        {
            // Only Exception objects are recorded, and the runtime's IsTerminating flag decides
            // whether the upload is flushed.
            if (e.ExceptionObject is System.Exception exception)
            {
                Capture(exception, "AppDomain.UnhandledException", e.IsTerminating);
            }
        }

        private void TaskScheduler_UnobservedTaskException(
            object sender,
            System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Recorded as non-terminating; the exception is not marked as observed here.
            Capture(e.Exception, "TaskScheduler.UnobservedTaskException", isTerminating: false);
        }

        private void Capture(System.Exception exception, string source, bool isTerminating)
        {
            lock (_syncRoot)
            {
                // If a capture is already under way, whether on another thread or from an
                // exception raised during capture, the new exception is dropped rather than
                // queued.
                if (_isCapturing)
                {
                    return;
                }
                _isCapturing = true;
            }

            try
            {
                var metadata = CreateMetadata(source);
                var crashRecord = CrashRecord.FromException(exception, metadata, isTerminating);
                // The local record is written before any upload, so it exists even if the upload
                // step fails.
                _recordStore.Write(crashRecord);

                if (ShouldUploadCrashReports())
                {
                    EnsureReporterInitializedIfAllowed();
                    _reporter.Capture(crashRecord, exception);
                    // For a terminating crash, the upload is flushed for up to 2 seconds before
                    // the handler returns.
                    if (isTerminating)
                    {
                        _reporter.Flush(System.TimeSpan.FromSeconds(2));
                    }
                }
            }
            catch
            {
                // Never let crash reporting crash the app again.
            }
            finally
            {
                lock (_syncRoot)
                {
                    // Cleared in finally so a failed capture does not block later ones.
                    _isCapturing = false;
                }
            }
        }

        private void EnsureReporterInitializedIfAllowed()
        {
            if (_reporter.IsInitialized || !ShouldUploadCrashReports())
            {
                return;
            }
            try
            {
                _reporter.Initialize();
            }
            catch
            {
                // Sentry init must not crash the app.
            }
        }

        /// <summary>
        /// Any exception while reading the setting counts as opted out.
        /// </summary>
        private static bool ShouldUploadCrashReports()
        {
            try
            {
                return RalreVia.Common.Settings.AppDefaults.shared.defSendCrashReports;
            }
            catch
            {
                return false;
            }
        }

        private CrashMetadata CreateMetadata(string source)
        {
            var metadata = new CrashMetadata
            {
                AppVersion = AppVersion.VersionWithBuild,
                BuildCommit = AppVersion.BuildCommit,
                WindowsVersion = RuntimeInformation.OSDescription,
                FrameworkDescription = RuntimeInformation.FrameworkDescription,
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                OSArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ExceptionSource = source
            };

            AddApplicationMetadata(metadata);
            return metadata;
        }

        private void AddApplicationMetadata(CrashMetadata metadata)
        {
            var application = _application ?? System.Windows.Application.Current;
            // Windows may only be read on the UI thread. From any other thread, or with no
            // application, the UI fields keep CrashMetadata's defaults.
            if (application?.Dispatcher.CheckAccess() != true)
            {
                return;
            }

            // Prefers the active window and falls back to the main window when none is active.
            var activeWindow = application.Windows
                .OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive)
                ?? application.MainWindow;
            if (activeWindow != null)
            {
                metadata.ActiveWindow = activeWindow.Title;
                metadata.ActiveController = activeWindow.GetType().Name;
            }

            if (application.MainWindow is MainWindow mainWindow)
            {
                metadata.SelectedMainPanel = mainWindow.crashReportSelectedPanel;
                metadata.SelectedMainViewMode = mainWindow.crashReportSelectedViewMode;
            }

            // When the active window is not a PagesController, the page type comes from the first
            // open PagesController, or is an empty string if there is none.
            if (activeWindow is RalreVia.App.Windows.PagesController pagesController)
            {
                metadata.CurrentAstroSheetPageType = pagesController.crashReportCurrentPageType ?? "";
            }
            else
            {
                var primarySheet = application.Windows
                    .OfType<RalreVia.App.Windows.PagesController>()
                    .FirstOrDefault();
                metadata.CurrentAstroSheetPageType = primarySheet?.crashReportCurrentPageType ?? "";
            }
        }
    }
}
