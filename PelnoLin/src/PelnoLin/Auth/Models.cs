/*
 * JSON data shapes for an authentication web API and for a locally saved user record, mapped by
 * Newtonsoft.Json through the key names in each JsonProperty attribute. Every request type derives
 * from ApiRequest and fixes its command string in its constructor, so a new instance is ready to
 * serialize once its other fields are filled. Every response type derives from ApiResponse and
 * adds its own fields to the shared success, error, message and server_time fields. UserConfig
 * stands apart: it uses PascalCase keys and holds its dates as DateTime, while the wire types
 * carry dates as plain strings.
 */
using System;
using Newtonsoft.Json;

namespace PelnoLin.Auth
{
    /// <summary>
    /// API 请求基类
    /// </summary>
    public class ApiRequest
    {
        /// <summary>
        /// Each request subclass below assigns this in its constructor, so the command name always
        /// appears under the "action" key; a bare ApiRequest leaves it null.
        /// </summary>
        [JsonProperty("action")]
        public string action { get; set; }
    }

    /// <summary>
    /// 发送短信验证码请求
    /// </summary>
    public class SendSmsCodeRequest : ApiRequest
    {
        [JsonProperty("phone")]
        public string phone { get; set; }

        /// <summary>
        /// Object initializers run after the constructor, so an initializer that also sets action
        /// would replace "send_sms_code".
        /// </summary>
        public SendSmsCodeRequest()
        {
            action = "send_sms_code";
        }
    }

    /// <summary>
    /// 手机号验证码登录请求
    /// </summary>
    public class PhoneLoginRequest : ApiRequest
    {
        [JsonProperty("phone")]
        public string phone { get; set; }

        [JsonProperty("code")]
        public string code { get; set; }

        /// <summary>
        /// Nothing in this type fills machine_id; the caller supplies it along with phone and code.
        /// </summary>
        [JsonProperty("machine_id")]
        public string machine_id { get; set; }

        /// <summary>注册来源，normal 或 referral</summary>
        [JsonProperty("source")]
        public string source { get; set; } = "normal";

        /// <summary>推荐码（source=referral 时）</summary>
        [JsonProperty("referral_code")]
        public string referral_code { get; set; } = "";

        /// <summary>
        /// source and referral_code keep their initializer defaults when left unset, so the body
        /// carries "normal" and an empty string rather than nulls.
        /// </summary>
        public PhoneLoginRequest()
        {
            action = "phone_login";
        }
    }

    /// <summary>
    /// 手机号验证码登录响应
    /// </summary>
    public class PhoneLoginResponse : ApiResponse
    {
        /// <summary>
        /// On deserialization, any key the server omits leaves its property at the type default:
        /// false, null or 0.
        /// </summary>
        [JsonProperty("is_new_user")]
        public bool is_new_user { get; set; }

        [JsonProperty("token")]
        public string token { get; set; }

        [JsonProperty("user_id")]
        public int user_id { get; set; }

        [JsonProperty("user_type")]
        public string user_type { get; set; }

        /// <summary>
        /// The expiry date stays an unparsed string here, unlike UserConfig.ExpireDate, which is a
        /// DateTime.
        /// </summary>
        [JsonProperty("expire_date")]
        public string expire_date { get; set; }

        [JsonProperty("days_left")]
        public int days_left { get; set; }

        [JsonProperty("phone")]
        public string phone { get; set; }
    }

    /// <summary>
    /// 密码登录请求
    /// </summary>
    public class PhonePasswordLoginRequest : ApiRequest
    {
        [JsonProperty("phone")]
        public string phone { get; set; }

        [JsonProperty("password")]
        public string password { get; set; }

        [JsonProperty("machine_id")]
        public string machine_id { get; set; }

        /// <summary>
        /// Carries the same phone and machine_id keys as PhoneLoginRequest but has no source or
        /// referral fields.
        /// </summary>
        public PhonePasswordLoginRequest()
        {
            action = "phone_password_login";
        }
    }

    /// <summary>
    /// 确认重置密码请求
    /// </summary>
    public class ResetPasswordConfirmRequest : ApiRequest
    {
        [JsonProperty("phone")]
        public string phone { get; set; }

        [JsonProperty("code")]
        public string code { get; set; }

        [JsonProperty("new_password")]
        public string new_password { get; set; }

        /// <summary>
        /// Sends phone, code and new_password together in one request, with no machine_id.
        /// </summary>
        public ResetPasswordConfirmRequest()
        {
            action = "reset_password_confirm";
        }
    }

    /// <summary>
    /// 验证激活码请求
    /// </summary>
    public class VerifyCodeRequest : ApiRequest
    {
        [JsonProperty("code")]
        public string code { get; set; }

        [JsonProperty("machine_id")]
        public string machine_id { get; set; }

        public VerifyCodeRequest()
        {
            action = "verify_code";
        }
    }

    /// <summary>
    /// 检查授权请求
    /// </summary>
    public class CheckAuthRequest : ApiRequest
    {
        [JsonProperty("token")]
        public string token { get; set; }

        [JsonProperty("machine_id")]
        public string machine_id { get; set; }

        public CheckAuthRequest()
        {
            action = "check_auth";
        }
    }

    /// <summary>
    /// 离线授权请求（告诉服务器本机要离线使用）
    /// </summary>
    public class ApplyOfflineRequest : ApiRequest
    {
        [JsonProperty("token")]
        public string token { get; set; }

        [JsonProperty("machine_id")]
        public string machine_id { get; set; }

        /// <summary>
        /// The type is a string, so its format is set by whoever fills it.
        /// </summary>
        [JsonProperty("client_time")]
        public string client_time { get; set; }

        public ApplyOfflineRequest()
        {
            action = "apply_offline";
        }
    }

    /// <summary>
    /// 离线授权响应（服务器返回离线 token）
    /// </summary>
    public class ApplyOfflineResponse : ApiResponse
    {
        /// <summary>
        /// Adds only the offline token and its expire_date to the base fields, and both stay
        /// strings.
        /// </summary>
        [JsonProperty("offline_token")]
        public string offline_token { get; set; }

        [JsonProperty("expire_date")]
        public string expire_date { get; set; }
    }

    /// <summary>
    /// 撤销离线授权请求
    /// </summary>
    public class RevokeOfflineRequest : ApiRequest
    {
        [JsonProperty("token")]
        public string token { get; set; }

        [JsonProperty("machine_id")]
        public string machine_id { get; set; }

        public RevokeOfflineRequest()
        {
            action = "revoke_offline";
        }
    }

    /// <summary>
    /// API 响应基类
    /// </summary>
    public class ApiResponse
    {
        /// <summary>
        /// A body with no "success" key reads as false, that is, as a failure.
        /// </summary>
        [JsonProperty("success")]
        public bool success { get; set; }

        [JsonProperty("error")]
        public string error { get; set; }

        [JsonProperty("message")]
        public string message { get; set; }

        [JsonProperty("server_time")]
        public string server_time { get; set; }
    }

    /// <summary>
    /// 验证激活码响应
    /// </summary>
    public class VerifyCodeResponse : ApiResponse
    {
        [JsonProperty("token")]
        public string token { get; set; }

        [JsonProperty("user_id")]
        public int user_id { get; set; }

        [JsonProperty("user_type")]
        public string user_type { get; set; }

        [JsonProperty("expire_date")]
        public string expire_date { get; set; }

        [JsonProperty("days_left")]
        public int days_left { get; set; }
    }

    /// <summary>
    /// 检查授权响应
    /// </summary>
    public class CheckAuthResponse : ApiResponse
    {
        /// <summary>
        /// valid is a separate flag from the inherited success, so a response can have one set
        /// without the other.
        /// </summary>
        [JsonProperty("valid")]
        public bool valid { get; set; }

        [JsonProperty("user_type")]
        public string user_type { get; set; }

        [JsonProperty("days_left")]
        public int days_left { get; set; }

        [JsonProperty("expire_date")]
        public string expire_date { get; set; }

        [JsonProperty("phone")]
        public string phone { get; set; }
    }

    /// <summary>
    /// 本地授权配置
    /// </summary>
    public class UserConfig
    {
        /// <summary>
        /// Keys here are the PascalCase property names, unlike the snake_case keys of the wire
        /// types above.
        /// </summary>
        [JsonProperty("Token")]
        public string Token { get; set; }

        [JsonProperty("UserId")]
        public int UserId { get; set; }

        [JsonProperty("UserType")]
        public string UserType { get; set; }

        /// <summary>
        /// ExpireDate and LastLogin are DateTime values, so Newtonsoft.Json must parse them when
        /// reading, and an absent key leaves default(DateTime).
        /// </summary>
        [JsonProperty("ExpireDate")]
        public DateTime ExpireDate { get; set; }

        [JsonProperty("LastLogin")]
        public DateTime LastLogin { get; set; }

        [JsonProperty("MachineId")]
        public string MachineId { get; set; }

        [JsonProperty("DaysLeft")]
        public int DaysLeft { get; set; }

        [JsonProperty("Phone")]
        public string Phone { get; set; }

        [JsonProperty("Fingerprint")]
        public string Fingerprint { get; set; }
    }
}
