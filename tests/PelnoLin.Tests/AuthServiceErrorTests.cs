/*
 * Checks how AuthService jobs fail: empty input, a stopped server, a reply that is not complete
 * JSON, and secrets written to auth_log.txt. Every test starts from AuthTest's fresh config
 * folder. Tests that stop the server start it again in finally, so the tests after them find it
 * running.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using PelnoLin.Licensing;
using Xunit;

namespace PelnoLin.Tests
{
    /// <summary>The error paths that the AuthService jobs rest on.</summary>
    public class AuthServiceErrorTests : AuthTest
    {
        [Fact]
        public void EmptyFieldsAreRefused()
        {
            Assert.Equal("手机号不能为空", AuthService.SendSmsCode("").error);
            Assert.Equal("手机号和验证码不能为空", AuthService.PhoneLogin(NewPhone(), "").error);
            Assert.Equal("手机号和密码不能为空", AuthService.PhonePasswordLogin("", "secret").error);
            Assert.Equal("手机号、验证码、新密码均不能为空", AuthService.ResetPasswordConfirm(NewPhone(), "123456", null).error);
            Assert.Equal("激活码不能为空", AuthService.VerifyCode("").error);
            // Each test gets a new config folder, so nobody is signed in here and both jobs stop
            // before sending a request.
            Assert.Equal("未登录", AuthService.CheckAuth().error);
            Assert.Equal("未登录", AuthService.RevokeOfflineAuth().error);
        }

        [Fact]
        public void ServerDownGivesAFailureTextAndKeepsTheAccount()
        {
            string phone = SignIn();
            StopServer();
            try
            {
                Assert.Equal("网络连接失败", AuthService.CheckAuth().error);
                Assert.StartsWith("登录失败: ", AuthService.PhoneLogin(phone, "123456").error);
                Assert.StartsWith("发送失败: ", AuthService.SendSmsCode(phone).error);
                Assert.False(AuthService.VerifyCode("abc-123").success);
                AuthService.RefreshUserStatus();
                // Reloading from disk shows the failed check and refresh left the saved account
                // file intact, not just the copy in memory.
                ForgetLoadedAccount();
                Assert.Equal(phone, AuthService.CurrentUser.Phone);
            }
            finally { StartServer(); }
        }

        [Fact]
        public void ABrokenJsonAnswerGivesAReadableFailure()
        {
            StopServer();
            var listener = new HttpListener();
            listener.Prefixes.Add(Environment.GetEnvironmentVariable("PELNOLIN_SERVER") + "/");
            listener.Start();
            try
            {
                // GetContextAsync is taken only once, so this listener answers a single request
                // and then sends nothing more. Disposing the response sends the cut-off JSON and
                // closes the connection.
                listener.GetContextAsync().ContinueWith(t =>
                {
                    using (var response = t.Result.Response)
                    {
                        byte[] body = Encoding.UTF8.GetBytes("{\"success\": tr");
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                });
                // The caller gets a fixed message, while the parse detail is asserted in the log
                // on the next line.
                Assert.Equal("服务器响应格式错误，请检查服务器是否返回了HTML错误页面", AuthService.SendSmsCode(NewPhone()).error);
                Assert.Contains("JSON解析失败: ", File.ReadAllText(ConfigFile("auth_log.txt")));
            }
            finally
            {
                listener.Stop();
                StartServer();
            }
        }

        [Fact]
        public void PasswordsAndTokensAreMaskedInTheLog()
        {
            string phone = NewPhone();
            Assert.True(AuthService.ResetPasswordConfirm(phone, SendCode(phone), "pass-5678").success);
            // The token is kept so the log can be searched for it. CheckAuth below sends it to the
            // server.
            string token = AuthService.PhonePasswordLogin(phone, "pass-5678").token;
            Assert.True(AuthService.CheckAuth().valid);

            string log = File.ReadAllText(ConfigFile("auth_log.txt"));
            Assert.Contains("请求URL: http://127.0.0.1:", log);
            Assert.Contains("\"new_password\":\"***\"", log);
            Assert.Contains("\"password\":\"***\"", log);
            Assert.Contains("\"token\":\"***\"", log);
            Assert.DoesNotContain("pass-5678", log);
            Assert.DoesNotContain(token, log);
        }
    }
}
