/*
 * Example caller of the licensing library. It plays the host: it hands in the AuthHostBridge
 * hooks, prints AuthStateChanged and KickedOff, and runs one library job per verb, printing each
 * response as JSON. The server is the one PELNOLIN_SERVER names.
 */
using System;
using Newtonsoft.Json;
using PelnoLin.Licensing;
using RegionToolkit;
using RegionToolkit.Licensing;

namespace PelnoLin.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // 宿主注入：均读取授权层的真实状态
            AuthHostBridge.ShowUpgradeDialog = (feature, reason) => Console.WriteLine($"[升级提示] {feature}: {reason}");
            // Each hook is a delegate the library calls when it needs the value. The date and code
            // hooks read AuthService.CurrentUser at that moment. A login or logout later in the
            // same run is therefore seen, and with nobody signed in those two hooks give null.
            AuthHostBridge.IsLicensedFlag = Entitlements.IsPaidUser;
            AuthHostBridge.CachedExpireDate = () => AuthService.CurrentUser?.ExpireDate;
            AuthHostBridge.CachedLicenseCode = () => AuthService.CurrentUser?.Token;
            // The status code is the numeric value of the EffectiveMode enum, taken afresh on each
            // call.
            AuthHostBridge.GetLicenseStatusCode = () => (int)Entitlements.EffectiveMode();
            AuthService.AuthStateChanged += () => Console.WriteLine("[AuthStateChanged] IsLoggedIn=" + AuthService.IsLoggedIn);
            AuthService.KickedOff += message => Console.WriteLine("[KickedOff] " + message);

            // A missing argument becomes an empty string instead of throwing. For example, "login
            // PHONE" with no code passes "" as the code, and PhoneLogin answers with its own
            // empty-field error.
            string Arg(int i) => args.Length > i ? args[i] : "";
            switch (Arg(0))
            {
                case "sms": Print(AuthService.SendSmsCode(Arg(1))); break;
                case "login": Print(AuthService.PhoneLogin(Arg(1), Arg(2))); break;
                case "pwlogin": Print(AuthService.PhonePasswordLogin(Arg(1), Arg(2))); break;
                case "reset": Print(AuthService.ResetPasswordConfirm(Arg(1), Arg(2), Arg(3))); break;
                case "activate": Print(AuthService.VerifyCode(Arg(1))); break;
                case "check": Print(AuthService.CheckAuth()); break;
                case "refresh":
                    AuthService.RefreshUserStatus();
                    Print(AuthService.CurrentUser);
                    break;
                case "offline":
                    var offline = AuthService.ApplyOfflineAuth();
                    // ApplyOfflineAuth does not write the token itself, so storing it is this
                    // caller's step. It runs only on success, so a refused request leaves any
                    // earlier token file as it was.
                    if (offline.success) OfflineToken.Save(offline);
                    Print(offline);
                    break;
                case "revoke": Print(AuthService.RevokeOfflineAuth()); break;
                case "logout":
                    AuthService.Logout();
                    Print(AuthService.CurrentUser);
                    break;
                case "status": PrintStatus(); break;
                default:
                    Console.WriteLine("用法: sms PHONE | login PHONE CODE | pwlogin PHONE PASSWORD | reset PHONE CODE NEWPASSWORD"
                        + " | activate CODE | check | refresh | offline | revoke | logout | status");
                    // Only an unknown or missing verb exits with 1. A job the library refuses
                    // still exits with 0, and its failure shows only in the printed JSON.
                    return 1;
            }
            return 0;
        }

        private static void PrintStatus()
        {
            var user = AuthService.CurrentUser;
            Print(new
            {
                AuthService.IsLoggedIn,
                user?.Phone,
                UserType = AuthService.GetUserTypeDescription(user?.UserType),
                RemainingDays = AuthService.GetRemainingDays(),
                MachineId = AuthService.GetMachineId(),
                EffectiveMode = Entitlements.EffectiveMode().ToString()
            });
            // Each Feature is checked both through Entitlements.Require and through
            // LicenseGuard.Checkpoint, and the two results are printed side by side on one line.
            foreach (Feature feature in Enum.GetValues(typeof(Feature)))
            {
                bool allowed = Entitlements.Require(feature);
                Console.WriteLine($"{feature}: Require={allowed} Checkpoint={LicenseGuard.Checkpoint(feature.ToString())}");
            }
        }

        private static void Print(object value)
        {
            // Anonymous objects are serialized under their member names, and a null value prints
            // as "null".
            Console.WriteLine(JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
