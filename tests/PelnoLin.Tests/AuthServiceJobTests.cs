using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using PelnoLin.Auth;
using PelnoLin.Licensing;
using Xunit;

namespace PelnoLin.Tests
{
    /// <summary>Each AuthService job against the stand-in server.</summary>
    public class AuthServiceJobTests : AuthTest
    {
        [Fact]
        public void SendSmsCodeHasTheServerSendACode()
        {
            Assert.Matches("^[0-9]{6}$", SendCode(NewPhone()));
        }

        [Fact]
        public void PhoneLoginSavesTheAccountAndAWrongCodeSavesNothing()
        {
            string phone = NewPhone();
            string code = SendCode(phone);
            // Picks a code sure to differ from the one the server sent.
            var wrong = AuthService.PhoneLogin(phone, code == "000000" ? "111111" : "000000");
            Assert.Equal("验证码错误", wrong.error);
            Assert.False(File.Exists(ConfigFile("BelsabexAuth.json")));
            // A refused login raises no event.
            Assert.Empty(Raised);

            // The padded number is saved as the trimmed one, so the phone is trimmed before it is
            // stored.
            var response = AuthService.PhoneLogin(" " + phone, code);
            Assert.True(response.is_new_user);
            Assert.Equal(new[] { "AuthStateChanged" }, Raised);
            var saved = JsonConvert.DeserializeObject<UserConfig>(File.ReadAllText(ConfigFile("BelsabexAuth.json")));
            Assert.Equal(phone, saved.Phone);
            Assert.Equal(response.token, saved.Token);
            Assert.True(AuthService.IsLoggedIn);
        }

        [Fact]
        public void PhonePasswordLoginSavesTheTrimmedPhone()
        {
            string phone = NewPhone();
            Assert.True(AuthService.ResetPasswordConfirm(phone, SendCode(phone), "secret-1").success);
            Assert.True(AuthService.PhonePasswordLogin(" " + phone + " ", "secret-1").success);
            Assert.Equal(phone, AuthService.CurrentUser.Phone);
        }

        [Fact]
        public void ResetPasswordConfirmReplacesThePassword()
        {
            string phone = NewPhone();
            string code = SendCode(phone);
            Assert.True(AuthService.ResetPasswordConfirm(phone, code, "old-pass").success);
            Assert.True(AuthService.ResetPasswordConfirm(phone, code, "new-pass").success);
            Assert.Equal("手机号或密码错误", AuthService.PhonePasswordLogin(phone, "old-pass").error);
            // A refused password login leaves nobody signed in.
            Assert.False(AuthService.IsLoggedIn);
            Assert.True(AuthService.PhonePasswordLogin(phone, "new-pass").success);
        }

        [Fact]
        public void VerifyCodeCarriesTheRefusalAndSavesNothing()
        {
            var response = AuthService.VerifyCode(" abc-123 ");
            Assert.False(response.success);
            Assert.Equal("激活码无效或已被使用", response.error);
            Assert.False(AuthService.IsLoggedIn);
            Assert.False(File.Exists(ConfigFile("BelsabexAuth.json")));
        }

        [Fact]
        public void CheckAuthIsValidUntilTheSamePhoneSignsInOnAnotherDevice()
        {
            string firstDevice = UseDevice();
            string phone = SignIn();
            var check = AuthService.CheckAuth();
            Assert.True(check.success && check.valid);
            // An expired offline token is stored on the first device, to show that being kicked
            // off removes it too.
            SaveExpiredOfflineToken();

            UseDevice();
            // Signing in again from the second folder makes the server issue a new token for this
            // phone, which replaces the first device's token.
            SignIn(phone);
            UseDevice(firstDevice);
            Raised.Clear();

            var kicked = AuthService.CheckAuth();
            Assert.False(kicked.valid);
            Assert.Contains("Token无效", kicked.error);
            Assert.False(AuthService.IsLoggedIn);
            Assert.False(File.Exists(ConfigFile("BelsabexAuth.json")));
            Assert.False(OfflineToken.HasExpiredToken());
            // AuthStateChanged is raised before KickedOff.
            Assert.Equal(new[] { "AuthStateChanged", "KickedOff" }, Raised);
        }

        [Fact]
        public void RefreshUserStatusAppliesTheServerPhoneAndRaisesOnlyOnAChange()
        {
            string phone = SignIn();
            string path = ConfigFile("BelsabexAuth.json");
            // Relies on the indented file format to find the saved phone and replace it with "0".
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"Phone\": \"" + phone, "\"Phone\": \"0"));
            ForgetLoadedAccount();
            Assert.Equal("0", AuthService.CurrentUser.Phone);
            Raised.Clear();

            AuthService.RefreshUserStatus();
            AuthService.RefreshUserStatus();
            // The first refresh brings back the server's phone and raises the event. The second
            // finds nothing changed and raises nothing.
            Assert.Equal(new[] { "AuthStateChanged" }, Raised);
            ForgetLoadedAccount();
            Assert.Equal(phone, AuthService.CurrentUser.Phone);
        }

        [Fact]
        public void ApplyOfflineAuthIsRefusedAndStoresNothing()
        {
            Assert.Equal("未登录", AuthService.ApplyOfflineAuth().error);
            SignIn();
            var response = AuthService.ApplyOfflineAuth();
            Assert.False(response.success);
            Assert.Null(response.offline_token);
            // Neither a valid nor an expired token was stored after the refusal.
            Assert.False(OfflineToken.IsValid() || OfflineToken.HasExpiredToken());
        }

        [Fact]
        public void RevokeOfflineAuthIsRefusedAndKeepsTheAccount()
        {
            SignIn();
            Assert.False(AuthService.RevokeOfflineAuth().success);
            Assert.True(AuthService.IsLoggedIn);
        }

        [Fact]
        public void LogoutClearsTheAccountAndTheOfflineToken()
        {
            SignIn();
            SaveExpiredOfflineToken();
            Raised.Clear();
            AuthService.Logout();
            Assert.False(AuthService.IsLoggedIn);
            Assert.False(File.Exists(ConfigFile("BelsabexAuth.json")));
            Assert.False(OfflineToken.HasExpiredToken());
            Assert.Equal(new[] { "AuthStateChanged" }, Raised);
        }

        [Fact]
        public void SavedAccountReloadsAndAHandEditedOneIsDiscarded()
        {
            string phone = SignIn();
            ForgetLoadedAccount();
            Assert.Equal(phone, AuthService.CurrentUser.Phone);

            string path = ConfigFile("BelsabexAuth.json");
            // Each pass signs in again and makes one edit: the user type becomes lifetime, or the
            // machine id gets an extra character. Loading the edited file then leaves nobody
            // signed in and deletes the file.
            foreach (var (from, to) in new[] { ("\"free\"", "\"lifetime\""), ("\"MachineId\": \"", "\"MachineId\": \"x") })
            {
                SignIn();
                File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
                ForgetLoadedAccount();
                Assert.False(AuthService.IsLoggedIn);
                Assert.False(File.Exists(path));
            }
        }

        [Fact]
        public void UserTypeDescriptionRemainingDaysAndThePersistedMachineId()
        {
            SignIn();
            Assert.Equal("免费版", AuthService.GetUserTypeDescription(AuthService.CurrentUser.UserType));
            Assert.Equal("年付版", AuthService.GetUserTypeDescription("Yearly"));
            // No expire_date from the server: the account is kept for 100 years.
            Assert.InRange(AuthService.GetRemainingDays(), 36500, 36525);

            // The process-wide cached machine id is saved here and restored in finally, so later
            // tests keep the same id.
            var cache = typeof(AuthService).GetField("_cachedMachineId", BindingFlags.NonPublic | BindingFlags.Static);
            object processId = cache.GetValue(null);
            try
            {
                UseDevice();
                cache.SetValue(null, null);
                // With the cache cleared in a new folder, GetMachineId writes its id to
                // BelsabexMachineId.txt. After the file is edited and the cache cleared again, the
                // id is read back from that file.
                Assert.Equal(AuthService.GetMachineId(), File.ReadAllText(ConfigFile("BelsabexMachineId.txt")));
                File.WriteAllText(ConfigFile("BelsabexMachineId.txt"), "machine-b");
                cache.SetValue(null, null);
                Assert.Equal("machine-b", AuthService.GetMachineId());
            }
            finally { cache.SetValue(null, processId); }
        }
    }
}
