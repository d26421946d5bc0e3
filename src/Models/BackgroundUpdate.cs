using System;
using System.Threading.Tasks;

namespace RalriRix.Models
{
    public static class BackgroundUpdate
    {
        public static bool Running = false;

        // Counts the Starts, so a loop that an earlier Start began knows it is no longer the one.
        static int currentRun = 0;

        /// <summary>
        /// Runs until Running is cleared, which takes effect only after the current delay or
        /// refresh ends, or until a later Start begins another loop, which this one sees before
        /// its next refresh.
        /// </summary>
        public static async void UpdateTask(int run)
        {
            while (Running && run == currentRun)
            {
                if (AppInfo.Instance.IsAccountReady)
                {
                    // Waits before each refresh, so the first refresh comes one interval after the
                    // account is ready.
                    await Task.Delay(AppInfo.Instance.UpdateInterval);
                    if (run != currentRun) break;

                    try
                    {
                        await RalriRix.API.Messaging.Refresh();
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // Polls readiness every 500 ms while the account is not ready.
                    await Task.Delay(500);
                }
            }
        }

        public static void Start()
        {
            if (Running)
                return;

            // Start update task
            Running = true;
            int run = ++currentRun;
            Task.Factory.StartNew(() => UpdateTask(run), TaskCreationOptions.LongRunning);
        }

        public static void Stop()
        {
            if (!Running)
                return;

            Running = false;
        }
    }
}
