using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using PelnoLin.Auth;
using PelnoLin.Licensing;
using Xunit;

// AuthService, AuthHostBridge and LicenseGuard hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoLin.Tests
{
    /// <summary>
    /// Runs the stand-in server (stubs/AuthServer) on a free loopback port for the whole run, gives
    /// each test a config folder of its own and the host's default hooks, and records the events.
    /// </summary>
    public abstract class AuthTest : IDisposable
    {
        /// <summary>
        /// Chosen once per run, so a server restarted by a test listens on the same address that
        /// PELNOLIN_SERVER already names.
        /// </summary>
        private static readonly int Port = FreePort();
        /// <summary>
        /// Maps phone to its latest code. It is concurrent because OutputDataReceived runs on
        /// another thread than the test.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> SmsCodes = new ConcurrentDictionary<string, string>();
        private static Process _server;

        protected readonly List<string> Raised = new List<string>();

        static AuthTest()
        {
            // Read once, when AuthService is first used.
            Environment.SetEnvironmentVariable("PELNOLIN_SERVER", "http://127.0.0.1:" + Port);
            // Kills the server process when the test run exits.
            AppDomain.CurrentDomain.ProcessExit += (_, __) => StopServer();
        }

        protected AuthTest()
        {
            // Returns at once while the server is running, and starts it again if an earlier test
            // stopped it.
            StartServer();
            AuthHostBridge.GetLocalSecureTime = () => DateTime.Now;
            AuthHostBridge.IsOnline = () => true;
            AuthHostBridge.IsLicensedFlag = () => false;
            AuthHostBridge.CachedExpireDate = () => null;
            AuthHostBridge.ShowUpgradeDialog = (_, __) => { };
            UseDevice();
            // xUnit makes a new instance for each test and disposes it, so Dispose must remove
            // these handlers or an old test's Raised list would keep filling.
            AuthService.AuthStateChanged += OnAuthStateChanged;
            AuthService.KickedOff += OnKickedOff;
        }

        public void Dispose()
        {
            AuthService.AuthStateChanged -= OnAuthStateChanged;
            AuthService.KickedOff -= OnKickedOff;
        }

        private void OnAuthStateChanged() => Raised.Add("AuthStateChanged");

        private void OnKickedOff(string message) => Raised.Add("KickedOff");

        /// <summary>Switches to a config folder, new unless given, as another device or process sees it.</summary>
        protected static string UseDevice(string folder = null)
        {
            folder = folder ?? Path.Combine(Path.GetTempPath(), "pelnolin-tests", Guid.NewGuid().ToString("N"));
            // ConfigFile looks in this PelnoLin subfolder.
            Directory.CreateDirectory(Path.Combine(folder, "PelnoLin"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            // Otherwise an account loaded from the previous folder would still be held in memory.
            ForgetLoadedAccount();
            return folder;
        }

        /// <summary>Drops the account held in memory, so the next read loads the file as a new process does.</summary>
        protected static void ForgetLoadedAccount()
        {
            typeof(AuthService).GetField("_currentUser", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        protected static string ConfigFile(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "PelnoLin", name);
        }

        protected static string NewPhone()
        {
            // Gives an 11-digit number, "139" followed by 8 digits from 10000000 to 99999999. It
            // is random because the server keeps its accounts in memory for the whole run.
            return "139" + Random.Shared.Next(10000000, 100000000);
        }

        /// <summary>Has the stand-in send a code and reads it off its console, which plays the SMS gateway.</summary>
        protected static string SendCode(string phone)
        {
            // Drops any earlier code first, so a stale one is never returned. Lookups use the
            // trimmed number, so callers may pass padded phones.
            SmsCodes.TryRemove(phone.Trim(), out _);
            Assert.True(AuthService.SendSmsCode(phone).success);
            string code = null;
            // Polls up to 100 times at 50 ms, about 5 seconds in total.
            for (int i = 0; i < 100 && !SmsCodes.TryGetValue(phone.Trim(), out code); i++) Thread.Sleep(50);
            Assert.NotNull(code);
            return code;
        }

        protected static string SignIn(string phone = null)
        {
            phone = phone ?? NewPhone();
            Assert.True(AuthService.PhoneLogin(phone, SendCode(phone)).success);
            return phone;
        }

        protected static void SaveExpiredOfflineToken()
        {
            OfflineToken.Save(new ApplyOfflineResponse
            {
                success = true,
                offline_token = "offline-token",
                expire_date = DateTime.Now.AddDays(-1).ToString("o")
            });
        }

        protected static void StartServer()
        {
            if (_server != null && !_server.HasExited) return;
            var listening = new ManualResetEventSlim();
            _server = new Process { StartInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true } };
            _server.StartInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AuthServer.dll"));
            _server.StartInfo.ArgumentList.Add("http://127.0.0.1:" + Port + "/");
            _server.OutputDataReceived += (_, e) =>
            {
                // The SMS line is "SMS phone code", three parts split on spaces. The listening
                // line starts with "AuthServer", which is printed only after the listener has
                // started.
                string[] parts = (e.Data ?? "").Split(' ');
                if (parts[0] == "AuthServer") listening.Set();
                if (parts.Length == 3 && parts[0] == "SMS") SmsCodes[parts[1]] = parts[2];
            };
            _server.Start();
            _server.BeginOutputReadLine();
            // Fails the test if the server does not report listening within 30 seconds.
            Assert.True(listening.Wait(TimeSpan.FromSeconds(30)), "the stand-in server did not start");
        }

        protected static void StopServer()
        {
            if (_server == null || _server.HasExited) return;
            _server.Kill();
            // Waits for the exit so the port is free for a test that opens its own listener on it.
            _server.WaitForExit();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is released here, so another process could take it before the server binds
            // it.
            listener.Stop();
            return port;
        }
    }
}
