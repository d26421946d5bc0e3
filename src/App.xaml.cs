using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Windows;

using RalriRix.API;
using RalriRix.Analytics;
using RalriRix.Calling;
using RalriRix.Models;

namespace RalriRix {
    /// <summary>Interaction logic for App.xaml</summary>
    public partial class App : Application {
        /// <summary>Initializes core components.</summary>
        public async static System.Threading.Tasks.Task Initialize() {
            await Calling.Calling.Instance.Initialize();
        }

        public AnalyticsHandler AnalyticsHandler;

        public App() {
            // Setup the database.
            Utilities.LoadDatabase();
            // Reading one row from each table makes a mismatched table layout throw a
            // SqlCeException here, before the rest of the app uses the database.
            try {
                // Test the database to ensure we can query each table.
                using (RalriRixDataContext context = new RalriRixDataContext(true)) {
                    context.Messages.FirstOrDefault();
                    context.Contacts.FirstOrDefault();
                    context.Conversations.FirstOrDefault();
                    context.GroupMembers.FirstOrDefault();
                    context.Calls.FirstOrDefault();
                }
            } catch (SqlCeException) {
                // The database table schema has changed. Delete the database and recreate it.
                File.Delete(Path.Combine(AppInfo.Instance.AppDataFolder, "RalriRix.sdf"));
                // The file is deleted and recreated, so all locally stored messages, contacts and
                // calls are lost whenever the layout check fails.
                Utilities.LoadDatabase();
            }

            // The lines above are executed before the App.xaml resource.
            Current.Resources.BeginInit();
            Current.Resources["OutgoingMessageBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x21, 0x96, 0xF3));
            Current.Resources["OutgoingMessageForegroundBrush"] = System.Windows.Media.Brushes.White;

            // Load app info from disk.
            AppInfo.Instance.Load();

            // Initialize is not awaited, so the constructor returns while calling setup may still
            // be running.
            Initialize();
        }

        private void Application_Startup(object sender, StartupEventArgs e) {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AnalyticsHandler = new AnalyticsHandler();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            var ex = e.ExceptionObject as Exception;

            // Each crash is appended to the same log file, so earlier crashes are kept.
            var path = System.IO.Path.Combine(AppInfo.Instance.AppDataFolder, "CRASH_LOG.txt");
            using (var writer = new StreamWriter(path, true)) {
                writer.WriteLine(ex.ToString());
                if (ex.InnerException != null) {
                    writer.WriteLine(ex.InnerException.ToString());
                }
            }

            var payload = new Analytics.Payload();
            payload.ExceptionDescription = ex.ToString();
            payload.ExceptionFatal = e.IsTerminating;
            payload.HitType = Analytics.Payload.HitKind.Exception;
            // The report is started before the message box so that it is sent while the box is
            // open. The handler waits for both, as the process ends once it returns; the report
            // runs on the thread pool, so the wait needs no turn of the UI thread.
            var task = System.Threading.Tasks.Task.Run(() => Analytics.GoogleAnalytics.POST(payload));

            // MessageBox must run on the UI thread, and the exception may have come from another
            // thread.
            Dispatcher.Invoke(delegate {
                MessageBox.Show(ex.ToString(), "Uncaught Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            });

            task.Wait();
        }

        private void Application_Exit(object sender, ExitEventArgs e) {
            Calling.Calling.Instance.Uninitialize();
        }
    }
}
