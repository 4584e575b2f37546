using IxmeRix.Data;
using IxmeRix.Helper;
using IxmeRix.Models;
using IxmeRix.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;
using TrustStatus = IxmeRix.Helper.TrustStatus;

// The tests share the registry, the Temp variable, the root store and the setting SubscriptionAdress.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShareitUpdater.Tests
{
    public class UpdateTests : IDisposable
    {
        private static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData");
        private static readonly string PackagePath = Path.Combine(DataFolder, "SHAREitSetup.exe");
        private static readonly byte[] Package = File.ReadAllBytes(PackagePath);
        /// <summary>
        /// Uppercase hex without dashes: BitConverter gives "AB-01" for the bytes 0xAB, 0x01, and
        /// the Replace turns it into "AB01".
        /// </summary>
        private static readonly string PackageMD5 = BitConverter.ToString(MD5.Create().ComputeHash(Package)).Replace("-", "");

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly X509Certificate2 _root = new X509Certificate2(Path.Combine(DataFolder, "TestRoot.cer"));
        private readonly string _server;
        private string _subscription;
        private bool _toWriteOldPackage;

        public UpdateTests()
        {
            Directory.CreateDirectory(_temp);
            // The test package writes arguments.txt under Temp, so setting it here puts that file
            // in _temp.
            Environment.SetEnvironmentVariable("Temp", _temp);
            Registry.LocalMachine.CreateSubKey(UpdateConfig.InstalledPackageKey).SetValue(UpdateConfig.InstalledPackageVersionValue, "1.0.0.0");
            // Binding to port 0 lets the system choose a free port; the probe is stopped so that
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _server = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            // The setting SubscriptionAdress points the updater at this server.
            Settings.Default["SubscriptionAdress"] = _server + UpdateConfig.SubscriptionFileName;
            _listener.Prefixes.Add(_server);
            _listener.Start();
            // A background thread, so a GetContext call that is still blocked does not keep the
            // test process running.
            new Thread(_Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing makes the blocked GetContext throw, which ends the loop in _Serve.
            _listener.Close();
            // A test that trusted the root leaves it in the store until this point.
            _TrustRoot(false);
            Directory.Delete(_temp, true);
        }

        private void _Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    byte[] body = context.Request.Url.AbsolutePath.EndsWith(".exe") ? Package : Encoding.UTF8.GetBytes(_subscription);
                    // The reference check holds only when the .exe branch chose Package, so the
                    // stale file is written just before the package bytes are sent.
                    if (body == Package && _toWriteOldPackage)
                    {
                        File.WriteAllText(UpdateConfig.PackageFilePath, "old");
                    }
                    // The length is set before the body is written, so the response is sent with a
                    // fixed length.
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private void _TrustRoot(bool toTrust)
        {
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (toTrust)
            {
                store.Add(_root);
            }
            else
            {
                store.Remove(_root);
            }
            store.Close();
        }

        private void _Subscribe(string version, string md5)
        {
            // No Targets element is written, and the address leads back to this server's .exe
            // branch.
            _subscription = string.Format("<ShareitSubscription><Version>{0}</Version><MD5>{1}</MD5><Address>{2}SHAREitSetup.exe</Address></ShareitSubscription>",
                version, md5, _server);
        }

        /// <summary>
        /// Runs Wait, Prepare, Check and DownloadAsync, then waits until the download has ended;
        /// gives the status of the last StatusUpdated.
        /// </summary>
        private static UpdateModel _RunDownload(out string lastStatus)
        {
            UpdateModel model = new UpdateModel();
            string status = null;
            ManualResetEventSlim ended = new ManualResetEventSlim();
            model.StatusUpdated += (sender, e) =>
            {
                // For example "Finished True True 100": the phase, IsActionFinished,
                // IsActionSuccessful and TotalProgress.
                status = string.Format("{0} {1} {2} {3}", model.Phase, model.IsActionFinished, model.IsActionSuccessful, model.TotalProgress);
                // Only a finished action in a terminal phase signals the end, so events from
                // earlier stages are skipped.
                if (model.IsActionFinished && (model.Phase == UpdatePhase.Finished || model.Phase == UpdatePhase.Failed))
                {
                    ended.Set();
                }
            };
            // Each step has to return true before the next one runs.
            Assert.True(model.Wait());
            Assert.True(model.Prepare());
            Assert.True(model.Check());
            Assert.True(model.IsUpdateNeeded);
            Assert.True(model.DownloadAsync());
            // Gives the download up to 30 s to reach Finished or Failed.
            Assert.True(ended.Wait(30000));
            lastStatus = status;
            return model;
        }

        [Fact]
        public void UpdateRunKeepsVerifiedPackage()
        {
            _TrustRoot(true);
            _Subscribe("2.0.0.0", PackageMD5);
            string status;

            _RunDownload(out status);

            Assert.Equal("Finished True True 100", status);
            Assert.True(File.Exists(UpdateConfig.PackageFilePath));
            Version version;
            Assert.True(UpdateModel.IsUpdatePackageAvailable(out version));
            Assert.Equal(new Version("2.0.0.0"), version);

            // A package that is in storage again when the download ends gives way to the new one.
            _toWriteOldPackage = true;

            // On this run the server writes "old" to the package path just before it sends the
            // package.
            _RunDownload(out status);

            Assert.Equal("Finished True True 100", status);
            // Equal bytes show that the stale "old" file was replaced by the download.
            Assert.Equal(Package, File.ReadAllBytes(UpdateConfig.PackageFilePath));
        }

        [Fact]
        public void NoUpdateWhenSubscriptionIsNotNewer()
        {
            _Subscribe("1.0.0.0", PackageMD5);
            UpdateModel model = new UpdateModel();

            // The versions are equal, so Check finds no update needed and still reports full
            // progress.
            Assert.True(model.Wait() && model.Prepare() && model.Check());

            Assert.False(model.IsUpdateNeeded);
            Assert.Equal(100, model.TotalProgress);
        }

        [Fact]
        public void PackageThatFailsDownloadOrMD5Fails()
        {
            _TrustRoot(true);
            _Subscribe("2.0.0.0", "00000000000000000000000000000000");
            string status;

            _RunDownload(out status);

            // The download succeeds here but the MD5 check fails, and the file that was fetched is
            // not kept.
            Assert.Equal("Failed True False 100", status);
            Assert.False(File.Exists(UpdateConfig.PackageFilePath));

            _Subscribe("2.0.0.0", PackageMD5);
            // The address becomes a file URI to a path that does not exist, so the download itself
            // fails.
            _subscription = _subscription.Replace(_server, "file:///missing/");

            _RunDownload(out status);

            Assert.Equal("Failed True False 100", status);
        }

        [Fact]
        public void OnlyFilesSignedUnderTrustedRootAreTrusted()
        {
            // The test assembly does not count as trusted, and the package counts as trusted only
            // while TestRoot is in the root store.
            Assert.NotEqual(TrustStatus.TRUSTED, FileValidator.GetTrustStatus(typeof(UpdateTests).Assembly.Location));
            Assert.NotEqual(TrustStatus.TRUSTED, FileValidator.GetTrustStatus(PackagePath));
            _TrustRoot(true);
            Assert.Equal(TrustStatus.TRUSTED, FileValidator.GetTrustStatus(PackagePath));
        }

        [Fact]
        public void TargetsGiveFirstMatchingPackage()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Matching reads the current culture, so it is fixed to en-US here and restored in the
            // finally block.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                Func<string, TargetCondition> target = address => new TargetCondition
                {
                    VersionScope = new SHAREitVersionType { min = "1.0.0.0", max = "1.5.0.0" },
                    OSScope = new OSVersionType { min = "0.0" },
                    Location = new LocationType { LanguangScopes = new List<string> { "en" }, RegionScopes = new List<RegionScope> { RegionScope.en_US } },
                    Address = address,
                    MD5 = address + "-md5",
                    timestamp = "42"
                };
                List<TargetCondition> targets = new List<TargetCondition> { target("version"), target("os"), target("language"), target("region"), target("match"), target("later") };
                // Each of the first four targets breaks exactly one scope: the minimum 1.1 is
                // above the installed 1.0, the OS maximum is 0.1, the languages leave out en, and
                // the region is zh_CN.
                targets[0].VersionScope.min = "1.1.0.0";
                targets[1].OSScope.max = "0.1";
                targets[2].Location.LanguangScopes = new List<string> { "ja-JP", "fr" };
                targets[3].Location.RegionScopes = new List<RegionScope> { RegionScope.zh_CN };
                string url, md5;

                // "match" is the first target that fits, so "later" is never used; the URL is the
                // address with "?timestamp=" and the timestamp added, which gives
                // "match?timestamp=42".
                Assert.True(UpdateConditionHelper.CheckTargetsCondition(targets, out url, out md5));
                Assert.Equal("match?timestamp=42", url);
                Assert.Equal("match-md5", md5);

                // When no target matches, the call returns false and the URL comes back as an
                // empty string.
                Assert.False(UpdateConditionHelper.CheckTargetsCondition(targets.GetRange(0, 4), out url, out md5));
                Assert.Equal(string.Empty, url);

                // A target without Location is held to its other scopes alone.
                targets[4].Location = null;
                Assert.True(UpdateConditionHelper.CheckTargetsCondition(targets, out url, out md5));
                // Location is left null here, and the version and OS scopes alone still let
                // "match" win.
                Assert.Equal("match?timestamp=42", url);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void InstallUpdaterPackageRunsItSilently()
        {
            Directory.CreateDirectory(UpdateConfig.StorageFolder);
            // The package is placed straight at the storage path, so no download is needed.
            File.WriteAllBytes(UpdateConfig.PackageFilePath, Package);

            UpdateModel.InstallUpdaterPackage(true);

            string arguments = Path.Combine(_temp, "arguments.txt");
            // The first wait is for the file to appear; the second is for its full text, which may
            // be written after the file is created.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(arguments), 30000));
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(arguments) == "/silent /RUNAPP", 5000));
        }
    }
}
