/*
 * Stand-in for the PelnoLin sign-in and licence server, for local runs and tests only. It answers
 * the actions that AuthService posts and the activation GET, keeps its accounts in memory, prints
 * each SMS code on this console in place of an SMS gateway, and never grants or releases a
 * licence: every user is free, activation codes and offline binding are always refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PelnoLin.StandIn
{
    public static class Program
    {
        private class Account
        {
            public int UserId;
            public string Code;
            public string Password;
            public string Token;
            public bool SignedIn;
        }

        /// <summary>手机号 → 账户</summary>
        private static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("AuthServer stand-in listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                try { Handle(context); }
                catch (Exception ex) { Reply(context, 500, Fail(ex.Message)); }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "GET" && path == "/api/activate")
            {
                Reply(context, 200, new JObject { ["status"] = "fail", ["message"] = "激活码无效或已被使用" });
                return;
            }
            if (context.Request.HttpMethod != "POST" || path != "/api/auth_api")
            {
                Reply(context, 404, Fail("接口不存在"));
                return;
            }

            JObject body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = JObject.Parse(reader.ReadToEnd());
            string phone = (string)body["phone"] ?? "";
            Accounts.TryGetValue(phone, out Account account);
            bool codeMatches = account?.Code != null && account.Code == (string)body["code"];

            switch ((string)body["action"])
            {
                case "send_sms_code":
                    if (account == null) Accounts[phone] = account = new Account { UserId = Accounts.Count + 1 };
                    account.Code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                    Console.WriteLine("SMS " + phone + " " + account.Code);
                    Reply(context, 200, new JObject { ["success"] = true, ["message"] = "验证码已发送" });
                    break;
                case "phone_login":
                    if (!codeMatches) Reply(context, 403, Fail("验证码错误"));
                    else SignIn(context, phone, account);
                    break;
                case "reset_password_confirm":
                    if (!codeMatches)
                    {
                        Reply(context, 403, Fail("验证码错误"));
                        break;
                    }
                    account.Password = (string)body["new_password"];
                    Reply(context, 200, new JObject { ["success"] = true, ["message"] = "密码已重置" });
                    break;
                case "phone_password_login":
                    if (account?.Password == null || account.Password != (string)body["password"])
                        Reply(context, 403, Fail("手机号或密码错误"));
                    else SignIn(context, phone, account);
                    break;
                case "check_auth":
                    string token = (string)body["token"];
                    var owner = Accounts.FirstOrDefault(a => a.Value.Token != null && a.Value.Token == token);
                    if (owner.Value == null)
                    {
                        var invalid = Fail("Token无效，账号已在其他设备登录");
                        invalid["valid"] = false;
                        Reply(context, 403, invalid);
                        break;
                    }
                    Reply(context, 200, new JObject
                    {
                        ["success"] = true, ["valid"] = true, ["user_type"] = "free",
                        ["days_left"] = 0, ["expire_date"] = "", ["phone"] = owner.Key
                    });
                    break;
                case "apply_offline":
                    Reply(context, 403, Fail("离线授权申请被拒绝"));
                    break;
                case "revoke_offline":
                    Reply(context, 403, Fail("没有可解除的离线授权"));
                    break;
                default:
                    Reply(context, 400, Fail("未知操作"));
                    break;
            }
        }

        /// <summary>登录成功：发新 token，顶掉该手机号此前的 token（同一时间只允许一台设备）</summary>
        private static void SignIn(HttpListenerContext context, string phone, Account account)
        {
            account.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            bool isNewUser = !account.SignedIn;
            account.SignedIn = true;
            Reply(context, 200, new JObject
            {
                ["success"] = true, ["is_new_user"] = isNewUser, ["token"] = account.Token,
                ["user_id"] = account.UserId, ["user_type"] = "free", ["expire_date"] = "",
                ["days_left"] = 0, ["phone"] = phone
            });
        }

        private static JObject Fail(string error)
        {
            return new JObject { ["success"] = false, ["error"] = error };
        }

        private static void Reply(HttpListenerContext context, int status, JObject answer)
        {
            answer["server_time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
