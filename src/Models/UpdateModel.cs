/*
 * Drives an application update through phases: Wait polls the subscription URL until it answers,
 * Prepare clears old subscription files, Check downloads and parses the subscription to decide
 * whether a newer package exists, and DownloadAsync fetches it to a temp file that the completion
 * handler verifies and renames to the package path. Each phase writes the shared status properties
 * and raises StatusUpdated, so subscribers read them after every step. Check must precede
 * DownloadAsync, since it sets the package URL and MD5 they use. The static methods need no
 * instance: they check a stored package's version, run it, or start the updater.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Serialization;

using IxmeRix.Data;
using IxmeRix.Helper;
using Shareit.Common.Log;

namespace IxmeRix.Models
{
    /// <summary>
    /// Owns three WebClient instances, so Dispose must be called to release them; Reset does the
    /// same teardown and then builds fresh ones.
    /// </summary>
    public class UpdateModel : IDisposable
    {
        #region Static Method

        //External Method
        public static void RunUpdaterInstance(bool toRunInBackground, bool toTryTillSuccess)
        {
            // Starts the updater executable and returns at once without waiting for it; a failure
            // to start is logged and swallowed, so the caller gets no signal.
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                // Each flag that is off contributes an empty string to the argument format, so
                // with both false the format is filled with two empty values.
                Process.Start(UpdateConfig.UpdaterInstanceName,
                    String.Format(UpdateConfig.RunInstanceParameterFormat,
                    toRunInBackground ? UpdateConfig.RunInBackgroudArgument : "",
                    toTryTillSuccess ? UpdateConfig.TryTilSuccessArgument : ""));

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //External Method
        public static bool IsUpdatePackageAvailable(out Version updatePackageVersion)
        {
            // Reports whether the stored package file is a newer build of the expected product
            // than the installed one. Whenever the answer is false, for any reason, the finally
            // block removes stored package and subscription files, so a stale or foreign package
            // is not kept.
            bool isAvailable = false;
            // Callers get the configured default version whenever the file is missing, fails the
            // name checks, or throws before its real version is read.
            updatePackageVersion = new Version(UpdateConfig.DefaultVersionValue);

            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                if (File.Exists(UpdateConfig.PackageFilePath))
                {
                    FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(UpdateConfig.PackageFilePath);
                    // Product and company are matched case-insensitively as substrings; a null
                    // name makes ToLower throw, which ends in the catch with false.
                    if (fileInfo != null && fileInfo.ProductName.ToLower().Contains(UpdateConfig.PackageProductName.ToLower()) &&
                        fileInfo.CompanyName.ToLower().Contains(UpdateConfig.PackageCompanyName.ToLower()))
                    {
                        updatePackageVersion = new Version(fileInfo.FileVersion.Trim());
                        Version installedPackageVersion = UpdateConditionHelper.GetInstalledPackageVersion();
                        isAvailable = updatePackageVersion > installedPackageVersion;
                    }
                }
                else
                {
                    Logger.Log(UpdateConfig.PackageFilePath + ", DO NOT exist!", LOGSEVERITY.INFO);
                }

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                isAvailable = false;
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
            finally
            {
                // Runs after the catch too, so an exception also clears the storage folder.
                if (!isAvailable)
                {
                    DirectoryInfo storageFolder = new DirectoryInfo(UpdateConfig.StorageFolder);
                    _TryToDeleteFiles(storageFolder, UpdateConfig.PackageFileFilterPattern);
                    _TryToDeleteFiles(storageFolder, UpdateConfig.SubscriptionFileFilterPattern);
                }
            }

            return isAvailable;
        }


        //External Method
        public static void InstallUpdaterPackage(bool toInstallInSilentMode)
        {
            // Runs the package file itself as the installer process and does not wait for it to
            // exit; start errors are only logged.
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                Process.Start(UpdateConfig.PackageFilePath, toInstallInSilentMode ? UpdateConfig.SilentInstallArgument : "");

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Internal Method
        private static void _TryToDeleteFiles(DirectoryInfo folder, string filterPattern)
        {
            // Deletes every file in the folder that matches the pattern. A missing folder is a
            // no-op, and the first delete that throws ends the loop, leaving later matches in
            // place; the error is logged, not rethrown.
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                if (folder != null && folder.Exists)
                {
                    FileInfo[] foundFiles = folder.GetFiles(filterPattern);
                    foreach (FileInfo file in foundFiles)
                    {
                        file.Delete();
                    }
                }

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Internal Method
        private static bool _TryToRenameFile(string oldName, string newName)
        {
            // Returns whether the move succeeded instead of throwing, so the download completion
            // handler can fail the phase on false.
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                // File.Move does not overwrite an existing target. A failure is logged, and the
                // caller gets false.
                File.Move(oldName, newName);

                Logger.LogMethodExit(LOGSEVERITY.INFO);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
                return false;
            }
        }

        #endregion


        #region Constructors & Disposer 

        //Public Method
        public UpdateModel()
        {
            // _Initialize logs its own errors, so construction does not throw from it, but fields
            // it had not reached yet stay unset.
            _Initialize();
        }


        //Public Method
        public void Dispose()
        {
            // Teardown runs only once; a second Dispose finds _IsDisposed set and skips it.
            _Cleanup();
        }

        #endregion


        #region Public Members

        /// <summary>
        /// Status read by StatusUpdated subscribers; each phase method sets these before raising
        /// the event, since the event carries no data.
        /// </summary>
        public UpdatePhase Phase { get; set; }
        public bool IsActionFinished { get; set; }
        public bool IsActionSuccessful { get; set; }
        public double TotalProgress { get; set; }
        public bool IsUpdateNeeded { get; set; }


        //Public Method
        public void Reset()
        {
            // Cleanup then Initialize with a one-second pause between, so afterwards the object
            // holds new WebClients, cleared URL and MD5, and status reset to Waiting at
            // ProgressBegin.
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                _Cleanup();
                System.Threading.Thread.Sleep(1000);
                _Initialize();

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Public Method
        public bool Wait()
        {
            // Blocks the calling thread until a request to the subscription URL opens a stream or
            // the object is disposed, then reports the phase finished and successful.
            bool isSuccessful = false;

            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                #region Init Status

                Phase = UpdatePhase.Waiting;
                IsActionFinished = false;
                IsActionSuccessful = false;
                // Progress restarts here, so a new cycle begins at ProgressBegin no matter where
                // the last one ended.
                TotalProgress = UpdateConfig.ProgressBegin;
                _NotifyRegistersWhenStatusUpated();

                #endregion


                #region Process

                bool isInternetConnected = false;
                while (!_IsDisposed)
                {
                    try
                    {
                        // Any failure to open the stream, such as no network or a server error, is
                        // caught below and counts as not connected.
                        using (Stream stream = _CheckInternetConnectionClient.OpenRead(UpdateConfig.SubscriptionFileURL))
                        {
                            isInternetConnected = stream != null;
                        }
                    }
                    catch
                    {
                        isInternetConnected = false;
                    }

                    if (isInternetConnected == true)
                    {
                        break;
                    }

                    // Sleeps in short slices instead of one long wait and tests _IsDisposed
                    // between them, so Dispose stops the wait within one slice; each retry pauses
                    // for the slice length times WaitInternetConnectionIntervalTimes.
                    for (int i = 0; i < UpdateConfig.WaitInternetConnectionIntervalTimes && !_IsDisposed; i++)
                    {
                        System.Threading.Thread.Sleep(UpdateConfig.CheckInternetConnectionIntervalSlice);
                    }
                }

                #endregion


                #region End Status

                // TotalProgress is left unchanged here; Prepare adds the first unit.
                IsActionFinished = true;
                IsActionSuccessful = true;
                _NotifyRegistersWhenStatusUpated();

                #endregion

                isSuccessful = true;

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                // Every phase's catch sets the same failure state, finished and unsuccessful with
                // progress at ProgressEnd, so a listener can treat ProgressEnd with a false
                // success flag as the terminal failure.
                IsActionFinished = true;
                IsActionSuccessful = false;
                TotalProgress = UpdateConfig.ProgressEnd;
                _NotifyRegistersWhenStatusUpated();

                isSuccessful = false;

                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }

            return isSuccessful;
        }


        //Public Method
        public bool Prepare()
        {
            // Ensures the storage folder exists and removes earlier subscription files so Check
            // writes a fresh one; adds one ProgressUnit on success.
            bool isSuccessful = false;

            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                #region Init Status

                Phase = UpdatePhase.Preparing;
                IsActionFinished = false;
                IsActionSuccessful = false;
                _NotifyRegistersWhenStatusUpated();

                #endregion


                #region Process

                if (!_StorageFolder.Exists)
                {
                    _StorageFolder.Create();
                }
                _TryToDeleteFiles(_StorageFolder, UpdateConfig.SubscriptionFileFilterPattern);

                #endregion


                #region End Status

                IsActionFinished = true;
                IsActionSuccessful = true;
                TotalProgress += UpdateConfig.ProgressUnit;
                _NotifyRegistersWhenStatusUpated();

                #endregion

                isSuccessful = true;

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                IsActionFinished = true;
                IsActionSuccessful = false;
                TotalProgress = UpdateConfig.ProgressEnd;
                _NotifyRegistersWhenStatusUpated();

                isSuccessful = false;

                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }

            return isSuccessful;
        }


        //Public Method
        public bool Check()
        {
            bool isSuccessful = false;
            // Cleared before the try, so a failed check never leaves a true value from a previous
            // run.
            IsUpdateNeeded = false;

            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                #region Init Status

                Phase = UpdatePhase.Checking;
                IsActionFinished = false;
                IsActionSuccessful = false;
                _NotifyRegistersWhenStatusUpated();

                #endregion


                #region Prepare Local Subscription File

                // The tick count is passed into WebRequestFormat with the subscription URL, so
                // each request's URI differs from the last.
                string optionalParaValue = DateTime.Now.Ticks.ToString();
                // Synchronous download that writes to SubscriptionFilePath; a network or write
                // error jumps to the catch and fails the phase.
                _DownloadWebSubscriptionClient.DownloadFile(
                    new Uri(String.Format(UpdateConfig.WebRequestFormat, UpdateConfig.SubscriptionFileURL, optionalParaValue)),
                    UpdateConfig.SubscriptionFilePath);
                Logger.Log(String.Format("Download subscription file successfully."), LOGSEVERITY.INFO);

                IsActionFinished = false;
                IsActionSuccessful = false;
                TotalProgress += UpdateConfig.ProgressUnit;
                _NotifyRegistersWhenStatusUpated();

                #endregion


                #region Check Packages

                // Null when the file can't be read or parsed; the overload below then returns
                // false, so Check still succeeds with IsUpdateNeeded false.
                ShareitSubscription subscription = _LoadSubscriptionXMLFile();

                IsActionFinished = false;
                IsActionSuccessful = false;
                TotalProgress += UpdateConfig.ProgressUnit;
                _NotifyRegistersWhenStatusUpated();

                // Besides the answer, a true result stores the package URL and MD5 that
                // DownloadAsync and the completion handler use.
                IsUpdateNeeded = _IsValidUpdatePackage(subscription);
                Logger.Log(String.Format("Installed package info: <version={0}, isUpdateNeeded={1}>.", _InstalledPackageVersion, IsUpdateNeeded), LOGSEVERITY.INFO);

                #endregion


                #region End Status

                IsActionFinished = true;
                IsActionSuccessful = true;
                // With no update needed, progress jumps straight to ProgressEnd since no download
                // follows; otherwise a third unit is added, after the two added above.
                TotalProgress = IsUpdateNeeded ? TotalProgress + UpdateConfig.ProgressUnit : UpdateConfig.ProgressEnd;
                _NotifyRegistersWhenStatusUpated();
                #endregion

                isSuccessful = true;

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                IsActionFinished = true;
                IsActionSuccessful = false;
                TotalProgress = UpdateConfig.ProgressEnd;
                _NotifyRegistersWhenStatusUpated();

                isSuccessful = false;

                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }

            return isSuccessful;
        }


        //Public Method
        public bool DownloadAsync()
        {
            // Returns once the download has started; true means only that it began, and the
            // outcome arrives through the completed handler and StatusUpdated.
            bool isSuccessful = false;

            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                #region Init Status

                Phase = UpdatePhase.Downloading;
                IsActionFinished = false;
                IsActionSuccessful = false;
                _NotifyRegistersWhenStatusUpated();

                #endregion


                #region Prepare Local Package

                // Clears older packages and any leftover temp downloads before starting a new one.
                _TryToDeleteFiles(_StorageFolder, UpdateConfig.PackageFileFilterPattern);
                _TryToDeleteFiles(_StorageFolder, UpdateConfig.PackageTempFileFilterPattern);

                string tempFileTicks = DateTime.Now.Ticks.ToString();
                // The temp path is built from the package path and the current tick count, and the
                // completion handler reads it back from this field.
                _PackageTempFilePath = String.Format(UpdateConfig.PackageTempFilePathFormamt,
                    UpdateConfig.PackageFilePath, tempFileTicks);
                // Without a prior Check that found an update, _WebPackageURL is empty, new Uri
                // throws, and the catch reports failure.
                _DownloadWebPackageClient.DownloadFileAsync(new Uri(_WebPackageURL), _PackageTempFilePath);

                #endregion

                isSuccessful = true;

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                IsActionFinished = true;
                IsActionSuccessful = false;
                TotalProgress = UpdateConfig.ProgressEnd;
                _NotifyRegistersWhenStatusUpated();

                isSuccessful = false;

                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }

            return isSuccessful;
        }


        //Public Event
        public event EventHandler StatusUpdated;
        #endregion


        #region Internal Members

        //Internal Method
        private void _Initialize()
        {
            // Sets every field to its starting state and subscribes the package client's progress
            // and completion events; _IsDisposed goes back to false so _Cleanup and the Wait loop
            // work again after Reset.
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                _IsDisposed = false;
                _StorageFolder = new DirectoryInfo(UpdateConfig.StorageFolder);
                // Read once here; Check compares against this cached value, so a package installed
                // later is seen only after Reset or with a new instance.
                _InstalledPackageVersion = UpdateConditionHelper.GetInstalledPackageVersion();
                _WebPackageVersion = new Version(UpdateConfig.DefaultVersionValue);
                _WebPackageMD5 = "";
                _WebPackageURL = "";

                _CheckInternetConnectionClient = new WebClient();
                _DownloadWebSubscriptionClient = new WebClient();
                _DownloadWebPackageClient = new WebClient();
                _DownloadWebPackageProgress = 0;
                _PackageTempFilePath = "";

                Phase = UpdatePhase.Waiting;
                IsActionFinished = false;
                IsActionSuccessful = false;
                TotalProgress = UpdateConfig.ProgressBegin;
                IsUpdateNeeded = false;

                _DownloadWebPackageClient.DownloadProgressChanged += _OnDownloadWebPackageProgressChanged;
                _DownloadWebPackageClient.DownloadFileCompleted += _OnDownloadWebPackageCompleted;

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Internal Method
        private void _Cleanup()
        {
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                // The guard makes teardown run once; further calls only log entry and exit.
                if (!_IsDisposed)
                {
                    _IsDisposed = true;
                    // Handlers are removed before CancelAsync so the cancelled download's
                    // completion event does not reach the verification and rename logic.
                    _DownloadWebPackageClient.DownloadProgressChanged -= _OnDownloadWebPackageProgressChanged;
                    _DownloadWebPackageClient.DownloadFileCompleted -= _OnDownloadWebPackageCompleted;
                    _DownloadWebPackageClient.CancelAsync();

                    _StorageFolder = null;
                    _InstalledPackageVersion = null;
                    _WebPackageVersion = null;
                    _WebPackageMD5 = null;
                    _WebPackageURL = null;
                    // Each client is disposed and then nulled; Check or DownloadAsync called after
                    // this without Reset end in their catch blocks.
                    _CheckInternetConnectionClient.Dispose(); _CheckInternetConnectionClient = null;
                    _DownloadWebSubscriptionClient.Dispose(); _DownloadWebSubscriptionClient = null;
                    _DownloadWebPackageClient.Dispose(); _DownloadWebPackageClient = null;
                    _DownloadWebPackageProgress = 0;
                    _PackageTempFilePath = "";

                    Phase = UpdatePhase.Waiting;
                    IsActionFinished = false;
                    IsActionSuccessful = false;
                    TotalProgress = UpdateConfig.ProgressBegin;
                    IsUpdateNeeded = false;
                }

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Internal Method
        private void _NotifyRegistersWhenStatusUpated()
        {
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                // Copies the delegate to a local first, so a handler removed on another thread
                // between the null check and the call can't cause a null call; args are null, so
                // subscribers read the public properties.
                EventHandler handler = StatusUpdated;
                if (handler != null)
                {
                    handler(this, null);
                }

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                // Subscriber exceptions are logged here, so a failing subscriber does not fail the
                // phase that raised the event.
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Internal Method
        private void _OnDownloadWebPackageProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                // Percent of the package received, 0 to 100. Example: 4,200 of 10,000 bytes gives
                // 42.
                double curProgress = ((double)e.BytesReceived / e.TotalBytesToReceive) * 100;
                double deltaProgress = curProgress - _DownloadWebPackageProgress;
                // Changes below about a hundredth of a percent are skipped; nothing is lost,
                // because the stored value only moves when a notification is sent, so the next
                // delta includes the skipped part.
                if (deltaProgress > 0.0099)
                {
                    _DownloadWebPackageProgress = curProgress;

                    IsActionFinished = false;
                    IsActionSuccessful = false;
                    // The download accounts for 75 progress points overall. Example: going from 40
                    // to 42 percent adds 2 × 0.75 = 1.5 to TotalProgress.
                    TotalProgress += deltaProgress * 0.75;
                    _NotifyRegistersWhenStatusUpated();
                }

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Internal Method
        private void _OnDownloadWebPackageCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.INFO);

                // A failed download, or a package that fails its checks, ends the phase as Failed.
                if (e.Error == null)
                {
                    // File.Move won't replace an existing file, so the old package is removed
                    // before the rename; the package file name itself is passed as the pattern.
                    if (File.Exists(UpdateConfig.PackageFilePath))
                    {
                        _TryToDeleteFiles(_StorageFolder, UpdateConfig.PackageFileName);
                    }

                    // Both checks use the temp file: its MD5 must equal the one from the
                    // subscription and its signature status must be TRUSTED.
                    if (CheckPackageMD5.CheckInstallPackageMD5(_PackageTempFilePath, _WebPackageMD5) &&
                        FileValidator.GetTrustStatus(_PackageTempFilePath) == TrustStatus.TRUSTED)
                    {
                        // The temp file gets the final package name only after both checks pass,
                        // so PackageFilePath never holds an unverified download from this path.
                        // A package that can't take that name fails the phase.
                        if (_TryToRenameFile(_PackageTempFilePath, UpdateConfig.PackageFilePath))
                        {
                            IsActionFinished = true;
                            IsActionSuccessful = true;
                            TotalProgress = UpdateConfig.ProgressEnd;
                            Phase = UpdatePhase.Finished;

                            _NotifyRegistersWhenStatusUpated();
                        }
                        else
                        {
                            // The failure notification is raised by the shared block at the end,
                            // so the failing branches only set Phase.
                            Phase = UpdatePhase.Failed;
                        }
                    }
                    else
                    {
                        Phase = UpdatePhase.Failed;
                        // Logs the recomputed temp file hash next to the expected one from the
                        // subscription.
                        Logger.Log(String.Format("CheckMD5 Error, temp={0}, xml={1}", 
                            CheckPackageMD5.GetInstallPackageMD5(_PackageTempFilePath),
                            _WebPackageMD5)
                        , LOGSEVERITY.ERROR);
                    }
                }
                else
                {
                    Phase = UpdatePhase.Failed;
                    Logger.Log(e.Error.Message, LOGSEVERITY.ERROR);
                }

                // Runs for success and failure alike, removing temp downloads that match the
                // pattern.
                _TryToDeleteFiles(_StorageFolder, UpdateConfig.PackageTempFileFilterPattern);

                // Success was already announced inside its branch, so only the failed outcome is
                // announced here.
                if (Phase == UpdatePhase.Failed)
                {
                    IsActionFinished = true;
                    IsActionSuccessful = false;
                    TotalProgress = UpdateConfig.ProgressEnd;
                    _NotifyRegistersWhenStatusUpated();
                }

                Logger.LogMethodExit(LOGSEVERITY.INFO);
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
            }
        }


        //Internal Method
        private bool _IsValidUpdatePackage(Version targetVersion)
        {
            return !targetVersion.Equals(new Version(UpdateConfig.DefaultVersionValue)) &&
                targetVersion > _InstalledPackageVersion;
        }


        //Internal Method
        private bool _IsValidUpdatePackage(ShareitSubscription Subscription)
        {
            bool ret = false;
            try
            {
                // A null subscription, from a failed load, yields false.
                if (Subscription != null)
                {
                    // A non-empty Targets list takes priority: the helper chooses a target and
                    // supplies its address and MD5. Without targets, the top-level Version,
                    // Address and MD5 describe the package.
                    if (Subscription.Targets != null && Subscription.Targets.Count > 0)
                    {
                        string targetPackageAddress = string.Empty;
                        string targetPackageMd5 = string.Empty;
                        if (UpdateConditionHelper.CheckTargetsCondition(Subscription.Targets, out targetPackageAddress, out targetPackageMd5))
                        {
                            _WebPackageURL = targetPackageAddress;
                            _WebPackageMD5 = targetPackageMd5;
                            ret = true;
                        }
                    }
                    else
                    {
                        // Throws if Version is missing or malformed; the catch turns that into
                        // false and leaves URL and MD5 as they were.
                        Version targetVersion = new Version(Subscription.Version);
                        if (!targetVersion.Equals(new Version(UpdateConfig.DefaultVersionValue)) && targetVersion > _InstalledPackageVersion)
                        {
                            // The tick count goes through WebRequestFormat as for the subscription
                            // request, so each package URI differs.
                            _WebPackageURL = String.Format(UpdateConfig.WebRequestFormat, Subscription.Address, DateTime.Now.Ticks.ToString());
                            _WebPackageMD5 = Subscription.MD5;
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
                ret = false;
            }

            return ret;
        }


        //Internal Method
        private ShareitSubscription _LoadSubscriptionXMLFile()
        {
            try
            {
                ShareitSubscription subscription = new ShareitSubscription();
                // The root element must carry the name given here; a document with another root
                // makes Deserialize throw, and the method returns null.
                XmlSerializer deserializer = new XmlSerializer(typeof(ShareitSubscription), new XmlRootAttribute("ShareitSubscription"));
                using (FileStream fs = System.IO.File.Open(UpdateConfig.SubscriptionFilePath, FileMode.Open))
                {
                    // The as-cast yields null if the result is not the expected type, and the
                    // caller treats null as no update.
                    subscription = deserializer.Deserialize(fs) as ShareitSubscription;
                }
                return subscription;
            }
            catch (Exception ex)
            {
                Logger.LogMethodException(ex.Message, LOGSEVERITY.ERROR);
                return null;
            }
        }


        /// <summary>
        /// Private state shared by the phases: Check fills the package URL and MD5, DownloadAsync
        /// the temp path, and the completion handler reads all three.
        /// </summary>
        private DirectoryInfo _StorageFolder { get; set; }
        private Version _InstalledPackageVersion { get; set; }
        private Version _WebPackageVersion { get; set; }
        private string _WebPackageMD5 { get; set; }
        private string _WebPackageURL { get; set; }
        private WebClient _CheckInternetConnectionClient { get; set; }
        private WebClient _DownloadWebSubscriptionClient { get; set; }
        private WebClient _DownloadWebPackageClient { get; set; }
        /// <summary>
        /// Last download percentage that triggered a notification, 0 to 100, used to compute
        /// progress deltas.
        /// </summary>
        private double _DownloadWebPackageProgress { get; set; }
        private string _PackageTempFilePath { get; set; }
        /// <summary>
        /// Set by _Cleanup, cleared by _Initialize, and polled by the Wait loop.
        /// </summary>
        private bool _IsDisposed { get; set; }
        #endregion
    }
}
