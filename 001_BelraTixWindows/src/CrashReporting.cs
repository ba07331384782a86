using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Sentry;
using Sentry.Protocol;

namespace BelraTix.Windows
{
    /// <summary>
    /// Sends a crash to Sentry when a build is configured to, otherwise does nothing at all.
    /// Only exception types, modules and stack frames are sent.
    /// </summary>
    internal static class CrashReporting
    {
        public static IDisposable? Install(Application app)
        {
            // A build without a configured destination sends nothing and holds nothing.
            var dsn = typeof(App).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "SentryDsn")?.Value;
            if (string.IsNullOrWhiteSpace(dsn)) return null;

            var sdk = SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                // Must stay identical to the release set on the rebuilt event in BeforeSend.
                options.Release = $"belratix-windows@{Installer.Version}+{Updater.CurrentBuild}";
                options.Environment = "production";
                // With the next line, stops the SDK adding user and environment identity of its
                // own.
                options.SendDefaultPii = false;
                options.IsEnvironmentUser = false;
                options.AttachStacktrace = true;
                // Zero samples no performance traces.
                options.TracesSampleRate = 0;
                options.AutoSessionTracking = false;
                options.SendClientReports = false;
                options.MaxBreadcrumbs = 0;
                // Drops any breadcrumb that still gets recorded.
                options.SetBeforeBreadcrumb(static (_, _) => null);

                // Every integration that could collect data on its own is switched off:
                options.EnableLogs = false;
                options.DisableDiagnosticSourceIntegration();
                options.DisableSystemDiagnosticsMetricsIntegration();
                options.DisableSentryHttpMessageHandler = true;       // HTTP tracing and breadcrumbs
                options.CaptureFailedRequests = false;
                options.DisableAppDomainUnhandledExceptionCapture();  // we capture AppDomain crashes ourselves, below
                options.DisableUnobservedTaskExceptionCapture();      // likewise captured below

                options.SetBeforeSend(BeforeSend);
            });

            // The exceptions are captured here explicitly, since automatic capture is switched off.
            app.DispatcherUnhandledException += (_, e) => SentrySdk.CaptureException(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // A thrown object that is not an Exception sends nothing.
                if (e.ExceptionObject is Exception ex)
                    SentrySdk.CaptureEvent(new SentryEvent(ex) { Level = e.IsTerminating ? SentryLevel.Fatal : SentryLevel.Error });
                // Blocks up to two seconds so a fatal event can leave before the process ends.
                if (e.IsTerminating) SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => SentrySdk.CaptureException(e.Exception);
            // The caller owns the returned handle; disposing it shuts the SDK down. Null means
            // nothing was started.
            return sdk;
        }

        private static SentryEvent? BeforeSend(SentryEvent source, SentryHint hint)
        {
            try
            {
                // Attachments are dropped, and the event is rebuilt from the exception shape alone.
                // Anything that fails here sends nothing.
                hint.Attachments.Clear();

                // Events without an exception, such as plain messages, are dropped entirely.
                if (source.SentryExceptions is null || !source.SentryExceptions.Any()) return null;
                // Keeps only exception type, module and handled flag, and each frame's module,
                // function, line and in-app flag; messages, tags, user, contexts and frame
                // variables are not copied. Fatal events are always marked unhandled.
                return new SentryEvent
                {
                    Release = $"belratix-windows@{Installer.Version}+{Updater.CurrentBuild}",
                    Environment = "production",
                    Level = source.Level,
                    SentryExceptions = source.SentryExceptions.Select(error => new SentryException
                    {
                        Type = error.Type,
                        Module = error.Module,
                        Mechanism = new Mechanism { Handled = source.Level == SentryLevel.Fatal ? false : error.Mechanism?.Handled },
                        Stacktrace = error.Stacktrace is null ? null : new SentryStackTrace
                        {
                            Frames = error.Stacktrace.Frames.Select(frame => new SentryStackFrame
                            {
                                Module = frame.Module,
                                Function = frame.Function,
                                LineNumber = frame.LineNumber,
                                InApp = frame.InApp,
                            }).ToList(),
                        },
                    }).ToList(),
                };
            }
            catch { return null; }
        }
    }
}
