using System;

namespace IxmeRix.Models
{
    public class UpdateConfig
    {
        /// <summary>
        /// Folder path of download files(subscription file and package file)
        /// </summary>
        public static string StorageFolder
        {
            // Rebuilt from the Temp variable on every read. The trailing backslash lets file names
            // be appended directly.
            get { return Environment.GetEnvironmentVariable("Temp") + "\\Evritra\\ShareItApp\\Update\\"; }
        }

        /// <summary>
        /// Subscription file name
        /// </summary>
        public static string SubscriptionFileName
        {
            get { return "SHAREitSubscription.xml"; }
        }

        /// <summary>
        /// File Name Filter To Clear Storage Folder
        /// </summary>
        public static string SubscriptionFileFilterPattern
        {
            // Matches SubscriptionFileName, so clearing by this pattern removes the subscription
            // file too.
            get { return "*.xml"; }
        }

        /// <summary>
        /// File Path of subscription file
        /// </summary>
        public static string SubscriptionFilePath
        {
            // Plain concatenation that relies on StorageFolder ending in a backslash.
            get { return StorageFolder + SubscriptionFileName; }
        }

        /// <summary>
        /// URL of subscription file
        /// </summary>
        public static string SubscriptionFileURL
        {
            get
            {
                return Properties.Settings.Default.SubscriptionAdress;
            }
        }

        /// <summary>
        /// Root node of subscription file
        /// </summary>
        public static string SubscriptionRootNode
        {
            get { return "ShareitSubscription"; }
        }

        /// <summary>
        /// Node of package version in subscription file
        /// </summary>
        public static string SubscriptionPackageVersionNode
        {
            get { return "Version"; }
        }

        /// <summary>
        /// Node of package file md5 in subscription file
        /// </summary>
        public static string SubscriptionPackageMD5Node
        {
            get { return "MD5"; }
        }

        /// <summary>
        /// Node of package file URL in subscription file
        /// </summary>
        public static string SubscriptionPackageURLNode
        {
            get { return "Address"; }
        }

        /// <summary>
        /// Registry key of installed SHAREit
        /// </summary>
        public static string InstalledPackageKey
        {
            get { return @"SOFTWARE\EVRITRA\SHAREit"; }
        }

        /// <summary>
        /// name of installed SHAREit version value in registry
        /// </summary>
        public static string InstalledPackageVersionValue
        {
            get { return "Version"; }
        }

        /// <summary>
        /// Default value string of SHAREit version
        /// </summary>
        public static string DefaultVersionValue
        {
            // Fallback when the installed version cannot be read. It fails any min bound above
            // 0.0.0.0.
            get { return "0.0.0.0"; }
        }

        /// <summary>
        /// SHAREit installation package file name
        /// </summary>
        public static string PackageFileName
        {
            get { return string.Format("SHAREitSetup.exe"); }
        }

        /// <summary>
        /// File Path of SHAREit installation package file
        /// </summary>
        public static string PackageFilePath
        {
            // Plain concatenation that relies on StorageFolder ending in a backslash.
            get { return StorageFolder + PackageFileName; }
        }

        /// <summary>
        /// File Name Filter To Clear Storage Folder
        /// </summary>
        public static string PackageFileFilterPattern
        {
            // Matches PackageFileName, so clearing by this pattern removes the downloaded package.
            get { return "*.exe"; }
        }

        /// <summary>
        /// File Name Filter To Clear Storage Folder
        /// </summary>
        public static string PackageTempFileFilterPattern
        {
            // Matches names built from PackageTempFilePathFormamt, which always end in ".tmp".
            get { return "*.tmp"; }
        }

        /// <summary>
        /// Temp File Path of SHAREit installation package file
        /// </summary>
        public static string PackageTempFilePathFormamt
        {
            // Name "a.exe" and index 3 give "a.exe.3.tmp".
            get { return "{0}.{1}.tmp"; }
        }

        /// <summary>
        /// interval slice to check internet connection
        /// </summary>
        public static int CheckInternetConnectionIntervalSlice
        {
            // Ten slices of 1000 make the 10 s window noted below, so changing either value
            // changes that window.
            get { return 1000; }
        }

        /// <summary>
        /// times to check internet connection, 10s
        /// </summary>
        public static int CheckInternetConnectionIntervalTimes
        {
            get { return 10; }
        }

        /// <summary>
        /// times to check internet connection untill get connected. 10s * 5
        /// </summary>
        public static int WaitInternetConnectionIntervalTimes
        {
            // Five rounds of the 10 s window give the 50 s noted above.
            get { return 5; }
        }

        /// <summary>
        /// progress unit to report
        /// </summary>
        public static int ProgressUnit
        {
            // Steps of 5 from ProgressBegin to ProgressEnd give 20 reports, at 5, 10, and so on up
            // to 100.
            get { return 5; }
        }

        /// <summary>
        /// min progress value
        /// </summary>
        public static int ProgressBegin
        {
            get { return 0; }
        }

        /// <summary>
        /// max progress value
        /// </summary>
        public static int ProgressEnd
        {
            get { return 100; }
        }

        /// <summary>
        /// Evritra Updater Name
        /// </summary>
        public static string UpdaterInstanceName
        {
            get { return "ShareitUpdater.exe"; }
        }

        /// <summary>
        /// argument of background running
        /// </summary>
        public static string RunInBackgroudArgument
        {
            get { return "-runInBackground"; }
        }

        /// <summary>
        /// argument of try til success
        /// </summary>
        public static string TryTilSuccessArgument
        {
            get { return "-tryTillSuccess"; }
        }

        /// <summary>
        /// format of parameter of running updater instance
        /// </summary>
        public static string RunInstanceParameterFormat
        {
            // The two arguments joined by one space, e.g. "-runInBackground -tryTillSuccess".
            get { return "{0} {1}"; }
        }

        public static string PackageProductName
        {
            get { return "SHAREit"; }
        }

        public static string PackageCompanyName
        {
            get { return "EVRITRA"; }
        }

        public static string WebRequestFormat
        {
            // Filled with a condition's Address and timestamp in CheckTargetsCondition.
            get { return "{0}?timestamp={1}"; }
        }
        /// <summary>
        /// argument of silent install
        /// </summary>
        public static string SilentInstallArgument
        {
            get { return "/silent /RUNAPP"; }
        }
    }
}
