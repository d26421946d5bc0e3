using System;
using System.Threading.Tasks;

namespace RalriRix.Models
{
    public static class BackgroundUpdate
    {
        public static bool Running = false;

        /// <summary>
        /// Runs until Running is cleared; Stop takes effect only after the current delay or refresh
        /// ends.
        /// </summary>
        public static async void UpdateTask()
        {
            while (Running)
            {
                if (AppInfo.Instance.IsAccountReady)
                {
                    // Waits before each refresh, so the first refresh comes one interval after the
                    // account is ready.
                    await Task.Delay(AppInfo.Instance.UpdateInterval);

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
            Task.Factory.StartNew(UpdateTask, TaskCreationOptions.LongRunning);
        }

        public static void Stop()
        {
            if (!Running)
                return;

            Running = false;
        }
    }
}
