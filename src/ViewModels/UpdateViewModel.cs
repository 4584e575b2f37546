/*
 * Runs a background update as a chain of steps on an UpdateModel: wait for a connection, prepare,
 * check, then download. Each status change of the model becomes a progress text in Description.
 * UpdateFinished is raised when a run ends. The Start command runs the steps on the thread pool
 * under _ModelLock, and a failed step either queues a fresh reset run through _Restart or ends the
 * run, depending on App.ToTryTillSuccess. A monitor loop starts at construction and probes the
 * subscription URL with a WebClient; when connectivity changes, it rewrites the model's phase
 * under the same lock and restarts a run left Waiting. Dispose stops that loop and releases the
 * client and the model.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using IxmeRix.Helper;
using IxmeRix.Models;
using Shareit.Common.Log;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace IxmeRix.ViewModels
{
    public class UpdateViewModel : ShareitViewModelBase, IDisposable
    {
        /// <summary>
        /// The shared instance is created lazily on the first read of Instance. The public
        /// constructor still allows other instances, and each one starts its own monitor loop.
        /// </summary>
        private static UpdateViewModel _instance = null;
        public static UpdateViewModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new UpdateViewModel();
                }
                return _instance;
            }
        }

        private string _description = "";
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                // Set stores the value and returns true only when it changed. The notification
                // then goes through CheckBeginInvokeOnUI, which runs it at once on the UI thread
                // or posts it there, because the model and the monitor call this setter from pool
                // threads.
                if (Set(ref _description, value))
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        base.CustomRaisePropertyChanged("Description");
                    });
                }
            }
        }

        private RelayCommand<bool> _start;
        public RelayCommand<bool> Start
        {
            get
            {
                // The command is built once on first read and has no CanExecute, so every Execute
                // queues a run. The bool argument says whether to reset the model first; _Restart
                // always passes true.
                return _start ?? (_start = new RelayCommand<bool>((toReset) =>
                {
                    // Queuing returns at once to the caller of Execute, so the whole step chain
                    // runs off the UI thread.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            Logger.LogMethodEntry();
                            // One run at a time; the monitor changes the model's state under the
                            // same lock.
                            lock (_ModelLock)
                            {
                                // Offline, nothing runs here but setting the phase to Waiting; the
                                // monitor loop calls _Restart once the connection returns while the
                                // phase is still Waiting.
                                if (!_IsInternetConnctionAvailable())
                                {
                                    _Model.Phase = UpdatePhase.Waiting;
                                    Logger.Log(string.Format(@"Current Internet Connection Is not Available, wait for _StartMonitoringNetworkConnection!"));
                                }
                                else
                                {
                                    Logger.Log(string.Format(@"Current Internet Connection Is Available, Start download logic!"), LOGSEVERITY.Warning);
                                    if (toReset)
                                    {
                                        _Model.Reset();
                                    }
                                    if (!_Model.Wait())
                                    {
                                        // Each failing step throws with the current Description as
                                        // its message, so the log records the text last shown. The
                                        // throw also leaves the lock before the catch runs.
                                        throw new Exception(Description);
                                    }
                                    // Called between each pair of steps.
                                    App.DelayIfRunInBackground();
                                    if (!_Model.Prepare())
                                    {
                                        throw new Exception(Description);
                                    }
                                    App.DelayIfRunInBackground();
                                    if (!_Model.Check())
                                    {
                                        throw new Exception(Description);
                                    }
                                    // With no update needed, listeners hear at once; otherwise the
                                    // notice comes from _OnModelStatusUpdated when the model reports
                                    // Finished or Failed.
                                    if (!_Model.IsUpdateNeeded)
                                    {
                                        _NotifyRegistersWhenUpdateFinished();
                                    }
                                    else
                                    {
                                        App.DelayIfRunInBackground();
                                        if (!_Model.DownloadAsync())
                                        {
                                            throw new Exception(Description);
                                        }
                                    }
                                }
                            }
                            Logger.LogMethodExit(LOGSEVERITY.Warning);
                        }
                        catch (Exception e)
                        {
                            // The lock has already been released here, so the run queued by
                            // _Restart can take it. Without retrying, listeners are told the run
                            // ended even though it failed.
                            if (App.ToTryTillSuccess)
                            {
                                _Restart();
                            }
                            else
                            {
                                _NotifyRegistersWhenUpdateFinished();
                            }
                            Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
                        }
                    });
                }));
            }
        }

        /// <summary>
        /// Raised with null EventArgs when a run ends in one of three ways: no update is needed,
        /// the model reports Finished, or a step fails while retrying is off.
        /// </summary>
        public event EventHandler UpdateFinished;

        public UpdateViewModel()
        {
            _Initialize();
        }

        public void Dispose()
        {
            _Cleanup();
        }

        #region Private properties

        /// <summary>
        /// Created in _Initialize and set to null by _Cleanup.
        /// </summary>
        private UpdateModel _Model { get; set; }
        private WebClient _CheckInternetConnectionClient { get; set; }
        /// <summary>
        /// Only the monitor thread uses this field; it holds the result of the previous probe, so
        /// the loop acts only on transitions.
        /// </summary>
        private bool _LastInternetConnectionState { get; set; }
        /// <summary>
        /// Set by _Cleanup and read by the monitor between probes and between sleep slices.
        /// </summary>
        private bool _ToStopMonitoringInternetConnection { get; set; }
        /// <summary>
        /// Serializes Start's step chain against the monitor's phase rewrites. The WebClient has a
        /// separate guard, lock(this).
        /// </summary>
        private readonly object _ModelLock = new object();

        #endregion

        #region Private method

        /// <summary>
        /// The handler is attached and the client created before the monitor starts, because the
        /// monitor's first probe uses the client and its state changes call _OnModelStatusUpdated.
        /// A failure here is only logged, which can leave the instance partly built.
        /// </summary>
        private void _Initialize()
        {
            try
            {
                Logger.LogMethodEntry();
                _Model = new UpdateModel();
                _Model.StatusUpdated += _OnModelStatusUpdated;
                _CheckInternetConnectionClient = new WebClient();
                _StartMonitoringNetworkConnection();
                Logger.LogMethodExit();
            }
            catch (Exception e)
            {
                Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
            }
        }

        /// <summary>
        /// Undoes _Initialize: it stops the loop, drops the client under the probe's lock, then
        /// detaches from the model and disposes it.
        /// </summary>
        private void _Cleanup()
        {
            try
            {
                Logger.LogMethodEntry();
                _ToStopMonitoringInternetConnection = true;
                // The probe uses the client under this lock.
                lock (this)
                {
                    _CheckInternetConnectionClient.Dispose();
                    _CheckInternetConnectionClient = null;
                }
                _Model.StatusUpdated -= _OnModelStatusUpdated;
                _Model.Dispose();
                _Model = null;
                Logger.LogMethodExit();
            }
            catch (Exception e)
            {
                Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
            }
        }

        /// <summary>
        /// Builds the text from the phase and the model's finished and successful flags. For
        /// example, Checking with 37.5 progress, finished, successful and an update needed gives
        /// "37.5%, check available update successfully, and one update found". If an exception
        /// occurs, its message becomes the text; otherwise the previous Description is kept only
        /// when no case assigns one.
        /// </summary>
        private string _GetUpdatedDescription()
        {
            string description = Description;
            try
            {
                Logger.LogMethodEntry();
                switch (_Model.Phase)
                {
                    case UpdatePhase.Waiting:
                        description = string.Format(@"{0:0.##}%, {1}", _Model.TotalProgress,
                            _Model.IsActionFinished ? (_Model.IsActionSuccessful ? @"Internet connection is available, start updating now..." : @"Internet connection is still not available now.") : string.Format(@"Waiting for internet connection..."));
                        break;
                    case UpdatePhase.Preparing:
                        description = string.Format(@"{0:0.##}%, {1}", _Model.TotalProgress,
                            _Model.IsActionFinished ? string.Format(@"prepare update enviroment {0}.", _Model.IsActionSuccessful ? "successfully" : "failed") : string.Format(@"preparing update enviroment..."));
                        break;
                    case UpdatePhase.Checking:
                        description = string.Format(@"{0:0.##}%, {1}", _Model.TotalProgress,
                            _Model.IsActionFinished ? string.Format(@"check available update {0}.", _Model.IsActionSuccessful ? string.Format(@"successfully, and {0}", _Model.IsUpdateNeeded ? @"one update found" : @"no updated found") : "failed") : string.Format(@"checking available update..."));
                        break;
                    case UpdatePhase.Downloading:
                        // Downloading always shows two decimals: 42.5 becomes "42.50%", where the
                        // other phases would show "42.5%".
                        description = string.Format(@"{0:0.00}%, {1}", _Model.TotalProgress,
                            _Model.IsActionFinished ? string.Format(@"download update package {0}.", _Model.IsActionSuccessful ? @"successfully" : "failed") : string.Format(@"downloading update package..."));
                        break;
                    // Finished, Failed and any other phase without its own case take this text.
                    default:
                        description = string.Format(@"{0:0.##}%, {1}", _Model.TotalProgress, @"unexpected things happended.");
                        break;
                }
                Logger.LogMethodExit();
            }
            catch (Exception e)
            {
                description = e.Message;
                Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
            }
            return description;
        }

        /// <summary>
        /// Attached to the model's StatusUpdated event, and also called directly by the monitor
        /// with this as sender and null args.
        /// </summary>
        private void _OnModelStatusUpdated(object sender, EventArgs e)
        {
            try
            {
                Logger.LogMethodEntry();
                Description = _GetUpdatedDescription();
                // Only a finished action in the Finished phase launches the prompt and notifies.
                // If _LaunchPromptDialog throws, the catch below skips the notification.
                if (_Model.IsActionFinished && _Model.Phase == UpdatePhase.Finished)
                {
                    _LaunchPromptDialog();
                    _NotifyRegistersWhenUpdateFinished();
                }
                // A failed download ends the run as a failed step in Start does.
                else if (_Model.IsActionFinished && _Model.Phase == UpdatePhase.Failed)
                {
                    if (App.ToTryTillSuccess)
                    {
                        _Restart();
                    }
                    else
                    {
                        _NotifyRegistersWhenUpdateFinished();
                    }
                }
                Logger.LogMethodExit();
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.Error);
            }
        }

        private void _NotifyRegistersWhenUpdateFinished()
        {
            try
            {
                Logger.LogMethodEntry();
                // The delegate is copied first, so a handler removed on another thread between the
                // check and the call cannot leave a null to invoke. If a handler throws, later
                // handlers in the list do not run; the error is only logged.
                var updateFinished = UpdateFinished;
                if (updateFinished != null) updateFinished(this, null);
                Logger.LogMethodExit();
            }
            catch (Exception e)
            {
                Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
            }
        }

        /// <summary>
        /// Has no try of its own, so a failure in Process.Start reaches the caller's catch.
        /// </summary>
        private void _LaunchPromptDialog()
        {
            string appPath = PromptUserUpdateHelper.GetPromptAppPath();
            if (System.IO.File.Exists(appPath))
            {
                // The prompt program is started only when the path from PromptUserUpdateHelper
                // exists on disk, and it receives the "-update" argument.
                Process.Start(appPath, "-update");
            }
            else
            {
                Logger.Log(@"Get wrong SHAREit Update path, value=" + appPath, LOGSEVERITY.Error);
            }
        }

        private void _Restart()
        {
            try
            {
                Logger.LogMethodEntry();
                // Executing the command queues a new pool work item instead of running the steps
                // here. This keeps callers that already hold _ModelLock, such as the monitor, from
                // blocking; the new run waits until they release it.
                Start.Execute(true);
                Logger.LogMethodExit();
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.Error);
            }
        }

        #endregion

        #region InternetConnection Monitor

        private void _StartMonitoringNetworkConnection()
        {
            // Cleared before the work item is queued, so a Dispose before it runs still stops it.
            _ToStopMonitoringInternetConnection = false;
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    Logger.LogMethodEntry();
                    // The first probe only records a baseline, so startup itself never counts as a
                    // change.
                    _LastInternetConnectionState = _IsInternetConnctionAvailable();
                    while (!_ToStopMonitoringInternetConnection)
                    {
                        bool currentState = _IsInternetConnctionAvailable();
                        if (currentState != _LastInternetConnectionState)
                        {
                            _LastInternetConnectionState = currentState;
                            lock (_ModelLock)
                            {
                                if (!currentState)
                                {
                                    //from available to not available
                                    _Model.Phase = UpdatePhase.Waiting;
                                    // Going offline puts the model back at the start of the
                                    // Waiting phase with an unfinished action, so the description
                                    // reads "Waiting for internet connection...".
                                    _Model.TotalProgress = UpdateConfig.ProgressBegin;
                                    _Model.IsActionFinished = false;
                                    _Model.IsActionSuccessful = false;
                                    _OnModelStatusUpdated(this, null);
                                }
                                else
                                {
                                    //from not available to available
                                    if (_Model.Phase == UpdatePhase.Waiting)
                                    {
                                        //to startup last update
                                        _Model.TotalProgress = UpdateConfig.ProgressBegin;
                                        // The flags are set to finished and successful so the
                                        // description shows the "start updating now" text before
                                        // the restart. A run in any phase other than Waiting is
                                        // left alone when the connection returns.
                                        _Model.IsActionFinished = true;
                                        _Model.IsActionSuccessful = true;
                                        _OnModelStatusUpdated(this, null);
                                        _Restart();
                                    }
                                }
                            }
                        }
                        //sleep timespan
                        for (int i = 0; i < UpdateConfig.CheckInternetConnectionIntervalTimes; i++)
                        {
                            // The interval is split into slices so a stop request is seen within
                            // one slice. For example, with 10 slices of 1000 ms, Dispose takes
                            // effect within about a second rather than ten.
                            if (_ToStopMonitoringInternetConnection)
                            {
                                break;
                            }
                            Thread.Sleep(UpdateConfig.CheckInternetConnectionIntervalSlice);
                        }
                    }
                    Logger.LogMethodExit();
                }
                catch (Exception e)
                {
                    Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
                }
            });
        }

        /// <summary>
        /// A connection counts as available only if the subscription file URL can be opened. The
        /// stream is disposed at once, and any error, including a client already set to null by
        /// _Cleanup, yields false.
        /// </summary>
        private bool _IsInternetConnctionAvailable()
        {
            bool isOk = false;
            try
            {
                Logger.LogMethodEntry();
                // Shares this lock with _Cleanup, so the client is never disposed while a probe is
                // using it.
                lock (this)
                {
                    try
                    {
                        using (var stream = _CheckInternetConnectionClient.OpenRead(UpdateConfig.SubscriptionFileURL))
                        {
                            isOk = (stream!=null);
                        }
                    }
                    catch (Exception e)
                    {
                        isOk = false;
                        Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
                    }
                }
                Logger.LogMethodExit();
            }
            catch (Exception e)
            {
                isOk = false;
                Logger.LogMethodException(e.Message, LOGSEVERITY.Error);
            }
            return isOk;
        }

        #endregion

    }
}
