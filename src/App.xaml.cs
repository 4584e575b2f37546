/*
 * Reads the background and try-till-success switches from the command-line arguments, shuts down
 * at once when SingletonProcessHelper.ActiveExistProcessIfThereIsAny returns false, and otherwise
 * starts the shared UpdateViewModel's run. The progress window with UpdatePage is shown only when
 * the background switch is absent; either way the app shuts down on the UI thread once
 * UpdateFinished is raised.
 */
using GalaSoft.MvvmLight.Threading;
using IxmeRix.Models;
using IxmeRix.ViewModels;
using IxmeRix.Views.Pages;
using IxmeRix.Views.Windows;
using Shareit.Helper;
using System.Linq;
using System.Threading;
using System.Windows;

namespace IxmeRix
{
    /// <summary>
    /// Starts one update run per user, with the progress window unless run in the background, and
    /// ends when the run reports UpdateFinished.
    /// </summary>
    public partial class App : Application
    {
        private const int BackgroundDelayMilliseconds = 3000;

        public static bool ToRunInBackground { get; private set; }
        public static bool ToTryTillSuccess { get; private set; }

        /// <summary>
        /// Blocks the calling thread for BackgroundDelayMilliseconds (3 s) in a background run and
        /// returns at once otherwise.
        /// </summary>
        public static void DelayIfRunInBackground()
        {
            if (ToRunInBackground)
            {
                Thread.Sleep(BackgroundDelayMilliseconds);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ToRunInBackground = e.Args.Contains(UpdateConfig.RunInBackgroudArgument);
            ToTryTillSuccess = e.Args.Contains(UpdateConfig.TryTilSuccessArgument);

            bool isUnderSameUser;
            if (!SingletonProcessHelper.ActiveExistProcessIfThereIsAny(out isUnderSameUser))
            {
                Shutdown();
                return;
            }

            // Must come before the CheckBeginInvokeOnUI call below, which posts to the UI
            // dispatcher that this captures.
            DispatcherHelper.Initialize();
            if (!ToRunInBackground)
            {
                MainWindow window = new MainWindow();
                window.pageContainer.Navigate(new UpdatePage());
                window.Show();
            }
            // Subscribed before Start runs, so a finish raised while Execute is still running is
            // not missed.
            UpdateViewModel.Instance.UpdateFinished += (sender, args) => DispatcherHelper.CheckBeginInvokeOnUI(() => Shutdown());
            UpdateViewModel.Instance.Start.Execute(false);
        }
    }
}
