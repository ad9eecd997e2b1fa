/*
 * Signs a user in by phone and SMS code or password, resets passwords, checks activation codes,
 * checks and refreshes the licence online, and binds or releases offline use. The resulting
 * account is kept as JSON in a per-user application-data folder. Every POST goes through
 * PostRequest. PostRequest logs masked traffic, reports to AuthHostBridge once any server answer
 * arrives, passes server_time on, and turns HTTP error bodies into typed responses. Successful
 * sign-ins go through SaveUserConfig, which replaces the shared _currentUser under _lockObject and
 * writes the file; CurrentUser lazily reloads that file and discards it when the machine id or
 * HMAC fingerprint fails. AuthStateChanged and KickedOff are raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Net;
using PelnoLin.Auth;

namespace PelnoLin.Licensing
{
    /// <summary>
    /// 统一授权服务
    /// 所有授权相关功能都应调用此类，确保数据与服务器同步
    /// </summary>
    public static class AuthService
    {
        // API 地址配置：服务器根地址取自环境变量 PELNOLIN_SERVER，未设置时为 https://pelnolin.example
        private static readonly string SERVER_ROOT =
            (Environment.GetEnvironmentVariable("PELNOLIN_SERVER") ?? "https://pelnolin.example").TrimEnd('/');
        private static readonly string API_URL = SERVER_ROOT + "/api/auth_api";
        /// <summary>
        /// Only VerifyCode uses this address, sending the upper-cased, trimmed activation code as
        /// the code query parameter of a GET; every other operation posts JSON to the other address
        /// through PostRequest.
        /// </summary>
        private static readonly string ACTIVATE_URL = SERVER_ROOT + "/api/activate";

        // 本地配置文件
        private const string CONFIG_FILE = "BelsabexAuth.json";
        /// <summary>
        /// Applied per request both by TimeoutWebClient and by VerifyCode's HttpWebRequest; when it
        /// elapses the request fails with WebExceptionStatus.Timeout, which each handler turns into
        /// its own timeout text.
        /// </summary>
        private const int REQUEST_TIMEOUT_MS = 15000;

        /// <summary>
        /// Null means nothing is loaded: before the first read, after ClearConfig, or after a
        /// failed integrity check. Every CurrentUser read while it is null tries the file again.
        /// SaveUserConfig replaces the whole object, while RefreshUserStatus edits it in place.
        /// </summary>
        private static UserConfig _currentUser = null;
        /// <summary>
        /// Guards _currentUser and the config file. The lock is re-entrant on the same thread,
        /// which LoadConfig relies on: it holds the lock while VerifyLocalCacheIntegrity calls
        /// SaveConfigToFile, which takes it again.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Filled by GetMachineId on first use and then returned directly for the rest of the
        /// process, without reading the id file or WMI again; logout does not reset it.
        /// </summary>
        private static string _cachedMachineId = null;

        /// <summary>
        /// 缓存指纹密钥(16 字节,Base64),与 machineId 一起派生 HMAC 密钥(见 ComputeFingerprint)。
        /// 本地指纹失配只会清除本地缓存、强制用户重登,不影响服务端授权数据。
        /// </summary>
        private static readonly byte[] _fingerprintKey =
            Convert.FromBase64String("UGxhY2Vob2xkZXJLZXkxNg==");

        // ========== 事件：授权状态变化 ==========
        public static event Action AuthStateChanged;

        // ========== 事件：被踢下线（Token 无效，账号已在其他设备登录）==========
        public static event Action<string> KickedOff;

        /// <summary>
        /// Invoke runs all handlers within one call in subscription order, so a handler that throws
        /// ends that call and handlers after it in the list are not run for that change.
        /// </summary>
        private static void RaiseAuthStateChanged()
        {
            try { AuthStateChanged?.Invoke(); } catch { /* 订阅者异常不影响授权 */ }
        }

        /// <summary>
        /// The message is display text built by CheckAuth, the only caller, not an error code.
        /// </summary>
        private static void RaiseKickedOff(string message)
        {
            try { KickedOff?.Invoke(message); } catch { /* 订阅者异常不影响授权 */ }
        }

        // ========== 属性 ==========
        
        /// <summary>
        /// 获取当前登录用户信息
        /// </summary>
        public static UserConfig CurrentUser
        {
            get
            {
                // Loading happens inside the same lock that SaveUserConfig and ClearConfig take,
                // so a reader never sees a half-built account; LoadConfig takes the lock again
                // re-entrantly.
                lock (_lockObject)
                {
                    if (_currentUser == null)
                    {
                        LoadConfig();
                    }
                    // The shared instance is returned, not a copy, so a caller holding it sees
                    // later in-place edits made by RefreshUserStatus.
                    return _currentUser;
                }
            }
        }

        /// <summary>
        /// 检查是否已登录并有效
        /// </summary>
        public static bool IsLoggedIn => CurrentUser?.Token != null;

        // ========== 公共方法：API 调用 ==========

        /// <summary>
        /// 发送验证码（手机号注册/登录）
        /// </summary>
        public static ApiResponse SendSmsCode(string phone)
        {
            try
            {
                // Only null and empty are rejected here; a whitespace-only phone passes and is
                // sent as an empty string after Trim.
                if (string.IsNullOrEmpty(phone))
                {
                    return new ApiResponse { success = false, error = "手机号不能为空" };
                }
                return PostRequest<ApiResponse>(new SendSmsCodeRequest { phone = phone.Trim() });
            }
            catch (Exception ex)
            {
                // Network failures reach this catch as the plain Exception that PostRequest
                // throws, so ex.Message is already the user-facing network text built there.
                LogActivity("发送验证码异常: " + ex.Message);
                return new ApiResponse { success = false, error = "发送失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 手机号 + 验证码 登录/自动注册
        /// </summary>
        public static PhoneLoginResponse PhoneLogin(string phone, string code, string source = "normal", string referralCode = "")
        {
            try
            {
                if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code))
                {
                    return new PhoneLoginResponse { success = false, error = "手机号和验证码不能为空" };
                }

                // The server always receives some machine_id; SaveUserConfig stores GetMachineId
                // in UserConfig.MachineId, and it must match on the next load for the cached
                // account to survive.
                string machineId = GetMachineId();
                if (string.IsNullOrEmpty(machineId))
                {
                    machineId = "unknown-device";
                }

                // Phone and code are trimmed; source and referral code are sent exactly as given,
                // with an empty referral code by default.
                var request = new PhoneLoginRequest
                {
                    phone = phone.Trim(),
                    code = code.Trim(),
                    machine_id = machineId,
                    source = source,
                    referral_code = referralCode
                };
                var response = PostRequest<PhoneLoginResponse>(request);

                // A response parsed from an HTTP error body can also arrive here with success
                // taken from that body, so only a success flag set by the server leads to saving.
                if (response.success)
                {
                    // SaveUserConfig replaces the cached account, writes the file and raises
                    // AuthStateChanged before the log line below; the phone is stored trimmed, as
                    // it was sent.
                    SaveUserConfig(response, phone.Trim());
                    LogActivity($"手机号{(response.is_new_user ? "注册" : "登录")}成功: {phone}");
                }
                else
                {
                    // Only the failure is logged; a failed login clears nothing, so an account
                    // cached earlier stays signed in.
                    LogActivity($"手机号登录失败: {phone} - {response.error}");
                }
                return response;
            }
            catch (WebException ex)
            {
                return HandleNetworkError<PhoneLoginResponse>(ex, "手机号登录");
            }
            catch (Exception ex)
            {
                LogActivity("手机号登录异常: " + ex.Message);
                return new PhoneLoginResponse { success = false, error = "登录失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 手机号 + 密码 登录
        /// </summary>
        public static PhoneLoginResponse PhonePasswordLogin(string phone, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(password))
                {
                    return new PhoneLoginResponse { success = false, error = "手机号和密码不能为空" };
                }
                string machineId = GetMachineId();
                if (string.IsNullOrEmpty(machineId)) machineId = "unknown-device";

                // The password is sent untrimmed, unlike the phone; RedactSecrets masks its value
                // in the request log.
                var request = new PhonePasswordLoginRequest
                {
                    phone = phone.Trim(),
                    password = password,
                    machine_id = machineId
                };
                var response = PostRequest<PhoneLoginResponse>(request);
                if (response.success)
                {
                    // The trimmed phone is stored here, as in PhoneLogin.
                    SaveUserConfig(response, phone.Trim());
                }
                return response;
            }
            catch (WebException ex)
            {
                return HandleNetworkError<PhoneLoginResponse>(ex, "手机密码登录");
            }
            catch (Exception ex)
            {
                return new PhoneLoginResponse { success = false, error = "登录失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 通过手机号 + 验证码 重置密码（若无密码则顺便创建）
        /// </summary>
        public static ApiResponse ResetPasswordConfirm(string phone, string code, string newPassword)
        {
            try
            {
                if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(newPassword))
                {
                    return new ApiResponse { success = false, error = "手机号、验证码、新密码均不能为空" };
                }
                // No local state is touched: no machine id is sent, and no cached account is
                // created or changed on success.
                var request = new ResetPasswordConfirmRequest
                {
                    phone = phone.Trim(),
                    code = code.Trim(),
                    new_password = newPassword
                };
                return PostRequest<ApiResponse>(request);
            }
            catch (WebException ex)
            {
                return HandleNetworkError<ApiResponse>(ex, "重置密码");
            }
            catch (Exception ex)
            {
                return new ApiResponse { success = false, error = "重置失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 验证激活码
        /// </summary>
        public static VerifyCodeResponse VerifyCode(string code)
        {
            try
            {
                if (string.IsNullOrEmpty(code))
                {
                    return new VerifyCodeResponse { success = false, error = "激活码不能为空" };
                }

                // Normalising first lets codes typed in lower case or with surrounding spaces
                // match; the same normalised string is later stored as the token.
                code = code.ToUpper().Trim();

                // 使用 GET 方式调用激活接口
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // EscapeDataString keeps codes containing characters such as &, = or spaces from
                // breaking the query string.
                string url = $"{ACTIVATE_URL}?code={Uri.EscapeDataString(code)}";
                LogActivity("激活码请求URL: " + url);

                // A plain HttpWebRequest is used instead of PostRequest, so this path gets no
                // server_time calibration and none of PostRequest's error-body parsing.
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = REQUEST_TIMEOUT_MS;
                request.UserAgent = "PelnoLin-CAD/1.0";

                string responseText;
                // GetResponse throws WebException for any non-success HTTP status, so a rejection
                // sent with an error status ends in the WebException catch below rather than at
                // the status check.
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    responseText = reader.ReadToEnd();
                }

                // 联网成功拉到响应(无论 ok/fail)—— 通知宿主已联网
                try { AuthHostBridge.MarkNetworkOnline(); } catch { }

                LogActivity("激活码响应: " + responseText);

                // 解析激活接口的响应格式（status / expire / message）
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(responseText);
                // The body is read as a flat string map. A non-JSON body, or a nested object or
                // array, throws inside DeserializeObject and ends in the general catch with the
                // parser message as the error. A literal null body gives a null map and this
                // error.
                if (result == null)
                {
                    return new VerifyCodeResponse { success = false, error = "服务器响应格式错误" };
                }

                // Missing keys become empty strings. A body without status therefore fails the
                // check below. A body without expire still activates, with the default trial type.
                string status = result.ContainsKey("status") ? result["status"] : "";
                string expireDate = result.ContainsKey("expire") ? result["expire"] : "";
                string message = result.ContainsKey("message") ? result["message"] : "";

                // The comparison ignores case, so "OK" also passes; any other status, including an
                // empty one, fails with the server's message or the fallback text.
                if (status?.ToLower() != "ok")
                {
                    LogActivity($"激活码验证失败: {code} - {message}");
                    return new VerifyCodeResponse
                    {
                        success = false,
                        error = string.IsNullOrEmpty(message) ? "激活码无效或已被使用" : message
                    };
                }

                // 激活成功，解析到期时间计算会员类型
                int daysLeft = 0;
                // Worked example: an expiry 400 days after today gives daysLeft 400 and premium;
                // 90 days gives pro; exactly 30 days stays trial because the test is strictly
                // greater; a past or unparsable date gives 0 and trial.
                string userType = "trial"; // 默认为体验版

                // TryParse uses the current culture, so one expire string may parse on one machine
                // and not another; only the date parts are compared, so the time of day never
                // changes the count.
                if (DateTime.TryParse(expireDate, out DateTime expiry))
                {
                    daysLeft = Math.Max(0, (expiry.Date - DateTime.Today).Days);
                    // 根据剩余天数判断会员类型
                    if (daysLeft > 365)
                        userType = "premium";
                    else if (daysLeft > 30)
                        userType = "pro";
                }

                // user_id is fixed at 0 for activation-code sign-ins, and the code itself becomes
                // the token that CheckAuth, ApplyOfflineAuth and RevokeOfflineAuth later send.
                var activateResponse = new VerifyCodeResponse
                {
                    success = true,
                    message = message,
                    token = code, // 激活码即令牌
                    user_id = 0,
                    user_type = userType,
                    expire_date = expireDate,
                    days_left = daysLeft
                };

                // 保存到本地配置
                SaveUserConfig(activateResponse, "");

                LogActivity($"激活码验证成功: {code}, 到期: {expireDate}, 剩余: {daysLeft}天");
                return activateResponse;
            }
            catch (WebException webEx)
            {
                string errorMsg;
                // Reached for network failures and for any HTTP error status; the body is not read
                // here, so a server message sent with an error status is replaced by generic
                // network text.
                if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    errorMsg = "网络连接超时，请检查网络连接后重试";
                }
                else if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    errorMsg = "无法连接到服务器，请检查网络连接";
                }
                else
                {
                    errorMsg = "网络错误: " + webEx.Message;
                }
                LogActivity("激活码验证网络异常: " + errorMsg);
                return new VerifyCodeResponse { success = false, error = errorMsg };
            }
            catch (Exception ex)
            {
                LogActivity("激活码验证异常: " + ex.Message);
                return new VerifyCodeResponse { success = false, error = ex.Message ?? "激活失败，请稍后重试" };
            }
        }

        /// <summary>
        /// 检查授权状态（实时在线校验 - 用于重要操作如批量打印）
        /// 此方法会调用服务器验证 Token 是否有效
        /// </summary>
        public static CheckAuthResponse CheckAuth()
        {
            // Reading CurrentUser may first load and verify the config file; a token of any value,
            // even an empty one, passes this test.
            if (CurrentUser?.Token == null)
            {
                return new CheckAuthResponse { success = false, valid = false, error = "未登录" };
            }

            try
            {
                // MachineId comes from the cached account rather than GetMachineId; after
                // LoadConfig's integrity check or SaveUserConfig the two values are equal.
                var request = new CheckAuthRequest
                {
                    token = CurrentUser.Token,
                    machine_id = CurrentUser.MachineId
                };

                // Network failures arrive as the exception PostRequest throws and end in the catch
                // below, which keeps the local account; only an answer from the server can clear
                // it.
                var response = PostRequest<CheckAuthResponse>(request);
                
                // 检查是否是账户被顶替（Token无效）
                if (!response.success && IsTokenInvalidError(response.error))
                {
                    // 区分是否是账户被顶替导致的无效
                    var isKickedOff = response.error != null && response.error.Contains("Token无效");
                    
                    // Token 无效，清除本地配置
                    ClearConfig();
                    // ClearConfig has already removed the account, its file and the offline token,
                    // so handlers of the events below see IsLoggedIn as false. Example: error
                    // "账户已被禁用" clears and raises only AuthStateChanged; an error containing
                    // "Token无效" also raises KickedOff.
                    LogActivity("授权已失效，已清除本地配置: " + response.error);
                    RaiseAuthStateChanged();
                    
                    // 如果是账户被顶替（在其他设备登录），触发踢下线事件
                    if (isKickedOff)
                    {
                        // KickedOff follows AuthStateChanged, so its handlers run after
                        // state-change handlers have already reacted to the logout.
                        RaiseKickedOff("您的绘算宝账号已在其他设备登录，本设备已自动退出登录。\n\n如需继续使用，请重新登录。");
                    }
                }
                else if (response.success && response.valid)
                {
                    // 真实联网校验通过 → 记录联网成功时间
                    AuthHostBridge.MarkOnlineVerified();
                }

                // The server response is returned unchanged whichever branch ran;
                // RefreshUserStatus reads its user_type, days_left, expire_date and phone.
                return response;
            }
            catch (Exception ex)
            {
                LogActivity("授权检查异常: " + ex.Message);
                // Every failure, including the detailed network text from PostRequest, is reduced
                // to one generic message with valid set to false.
                return new CheckAuthResponse { success = false, valid = false, error = "网络连接失败" };
            }
        }

        /// <summary>
        /// 申请离线授权（绑定到当前机器，可在无网络时使用）
        /// 返回离线签名用于本地验证
        /// </summary>
        public static ApplyOfflineResponse ApplyOfflineAuth()
        {
            if (CurrentUser?.Token == null)
            {
                return new ApplyOfflineResponse { success = false, error = "未登录" };
            }

            try
            {
                // client_time is the UTC time with a literal Z suffix; machine_id is read fresh
                // through GetMachineId rather than taken from the cached account.
                var request = new ApplyOfflineRequest
                {
                    token = CurrentUser.Token,
                    machine_id = GetMachineId(),
                    client_time = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };

                // The response, including any offline signature, is returned without being stored;
                // nothing local changes here.
                return PostRequest<ApplyOfflineResponse>(request);
            }
            catch (Exception ex)
            {
                LogActivity("申请离线授权异常: " + ex.Message);
                return new ApplyOfflineResponse { success = false, error = "网络连接失败" };
            }
        }

        /// <summary>
        /// 解除离线绑定（释放当前机器的离线授权名额）
        /// </summary>
        public static ApiResponse RevokeOfflineAuth()
        {
            if (CurrentUser?.Token == null)
            {
                return new ApiResponse { success = false, error = "未登录" };
            }

            try
            {
                // Nothing local changes here, whatever the server answers; the cached account and
                // its file stay as they are.
                var request = new RevokeOfflineRequest
                {
                    token = CurrentUser.Token,
                    machine_id = GetMachineId()
                };

                return PostRequest<ApiResponse>(request);
            }
            catch (Exception ex)
            {
                LogActivity("解除离线绑定异常: " + ex.Message);
                return new ApiResponse { success = false, error = "网络连接失败" };
            }
        }

        /// <summary>
        /// 判断错误信息是否表示 Token 无效
        /// </summary>
        private static bool IsTokenInvalidError(string error)
        {
            // Matching is by substring of the server's error text, so these exact phrases must
            // appear in it; for example "Token无效，请重新登录" matches, and a null or empty error never
            // does.
            if (string.IsNullOrEmpty(error)) return false;
            return error.Contains("Token无效") || error.Contains("账户已被禁用") || error.Contains("Token不能为空");
        }

        /// <summary>
        /// 刷新用户状态（从服务器获取最新信息）
        /// </summary>
        public static void RefreshUserStatus()
        {
            // IsLoggedIn may load the config file first; with no account the method returns
            // without any network call.
            if (!IsLoggedIn) return;

            bool changed = false;
            try
            {
                // When the token is rejected, CheckAuth itself clears the account and raises
                // events, then returns success false, so this method stops before touching the
                // cleared state.
                var response = CheckAuth();
                if (response == null || !response.success) return;

                lock (_lockObject)
                {
                    // Checked again under the lock because the account can be cleared between
                    // CheckAuth returning and the lock being taken, for example by Logout on
                    // another thread.
                    if (_currentUser == null) return;

                    // 更新用户类型和剩余时长
                    if (response.user_type != _currentUser.UserType)
                    {
                        // If the server sends no user_type while the local one differs, the local
                        // value is kept but changed still becomes true, causing a save and an
                        // event with nothing altered.
                        _currentUser.UserType = response.user_type ?? _currentUser.UserType;
                        changed = true;
                    }
                    if (response.days_left != _currentUser.DaysLeft)
                    {
                        _currentUser.DaysLeft = response.days_left;
                        changed = true;
                    }
                    // 更新过期时间
                    if (!string.IsNullOrEmpty(response.expire_date))
                    {
                        try
                        {
                            // Parse uses the current culture; a bad value is logged and skipped
                            // while the other fields are still applied and saved.
                            var newExpire = DateTime.Parse(response.expire_date);
                            if (newExpire != _currentUser.ExpireDate)
                            {
                                // ExpireDate is part of the fingerprint, so the changed value
                                // stays verifiable on disk only because SaveConfigToFile
                                // recomputes the fingerprint before writing.
                                _currentUser.ExpireDate = newExpire;
                                changed = true;
                            }
                        }
                        catch (FormatException fex)
                        {
                            LogActivity($"[RefreshStatus] expire_date 解析失败: '{response.expire_date}' - {fex.Message}");
                        }
                    }
                    // 更新手机号（如果有）
                    if (!string.IsNullOrEmpty(response.phone) && response.phone != _currentUser.Phone)
                    {
                        // An empty phone from the server never overwrites a stored one.
                        _currentUser.Phone = response.phone;
                        changed = true;
                    }

                    if (changed)
                    {
                        // SaveConfigToFile takes _lockObject again on this thread, which the
                        // re-entrant lock allows.
                        SaveConfigToFile();
                        LogActivity($"用户状态已刷新: type={response.user_type}, days={response.days_left}");
                    }
                }

                // 锁外触发事件，避免订阅者阻塞或导致潜在死锁
                if (changed)
                {
                    RaiseAuthStateChanged();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; callers get no signal that the refresh did not happen.
                LogActivity("刷新用户状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 退出登录
        /// </summary>
        public static void Logout()
        {
            // Local only: no server call releases the session or an offline binding, though
            // ClearConfig also removes the local offline token.
            ClearConfig();
            LogActivity("用户退出登录");
            RaiseAuthStateChanged();
        }

        /// <summary>
        /// 获取用户类型描述
        /// </summary>
        public static string GetUserTypeDescription(string userType)
        {
            // Case is ignored and null falls to the default; for example "Yearly" maps through its
            // alias to the same text as "professional", and any unknown type shows the free label.
            switch (userType?.ToLower())
            {
                case "free": return "免费版";
                case "trial": return "体验版";
                case "basic": return "月付版";
                case "professional": return "年付版";
                case "enterprise": return "终身版";
                case "internal": return "内测版";
                // 旧版本别名兼容
                case "monthly": return "月付版";
                case "yearly": return "年付版";
                case "lifetime": return "终身版";
                default: return "免费版";
            }
        }

        /// <summary>
        /// 获取剩余天数
        /// </summary>
        public static int GetRemainingDays()
        {
            if (CurrentUser == null) return 0;

            // 如果有服务器返回的剩余天数，优先使用
            if (CurrentUser.DaysLeft > 0)
            {
                // The stored server count wins whenever it is positive. Example: DaysLeft 0 with
                // ExpireDate ten days ahead returns 10; DaysLeft 0 with a past ExpireDate returns
                // 0.
                return CurrentUser.DaysLeft;
            }

            // 否则根据过期时间计算
            var days = (CurrentUser.ExpireDate.Date - DateTime.Today).Days;
            return Math.Max(0, days);
        }

        // ========== 私有方法 ==========

        /// <summary>
        /// 统一处理网络错误
        /// </summary>
        private static T HandleNetworkError<T>(WebException ex, string operation) where T : ApiResponse, new()
        {
            // Builds a failed response of the caller's type from the exception status, logging the
            // operation name with the chosen text.
            string errorMsg;
            if (ex.Status == WebExceptionStatus.NameResolutionFailure)
            {
                errorMsg = "无法解析服务器地址，请检查域名配置";
            }
            else if (ex.Status == WebExceptionStatus.Timeout)
            {
                errorMsg = "网络连接超时，请检查网络";
            }
            else if (ex.Status == WebExceptionStatus.ConnectFailure)
            {
                errorMsg = "无法连接到服务器，请检查服务器是否运行";
            }
            else if (ex.Status == WebExceptionStatus.SecureChannelFailure)
            {
                errorMsg = "SSL证书验证失败，请检查HTTPS配置";
            }
            else
            {
                errorMsg = "网络错误: " + ex.Message;
            }

            LogActivity($"{operation}网络错误: {errorMsg}");
            return new T { success = false, error = errorMsg };
        }

        /// <summary>
        /// 发送POST请求 - 使用 JSON 格式
        /// </summary>
        private static T PostRequest<T>(ApiRequest request) where T : ApiResponse, new()
        {
            try
            {
                // This is a process-wide setting written on every call, so it also applies to
                // other HTTP traffic in the process from then on.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // WebClient has no timeout property, so TimeoutWebClient applies
                // REQUEST_TIMEOUT_MS to the request it creates; the client is disposed after this
                // single call.
                using (var webClient = new TimeoutWebClient(REQUEST_TIMEOUT_MS))
                {
                    webClient.Encoding = Encoding.UTF8;

                    // 关键：必须用 application/json
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json; charset=UTF-8";
                    webClient.Headers[HttpRequestHeader.Accept] = "application/json";
                    webClient.Headers[HttpRequestHeader.UserAgent] = "PelnoLin-CAD/1.0";

                    // 使用 JSON 格式
                    string jsonData = JsonConvert.SerializeObject(request);
                    LogActivity("========== 开始请求 ==========");
                    LogActivity("请求URL: " + API_URL);
                    // Password, new_password and token values are masked only in the log; the
                    // unmasked jsonData is what gets sent.
                    LogActivity("JSON: " + RedactSecrets(jsonData));

                    // 注意：ServicePointManager 确保所有请求都使用正确的 SSL/TLS 协议

                    string responseText = webClient.UploadString(API_URL, "POST", jsonData);
                    // The AuthHostBridge call below runs before the JSON check, so even an HTML
                    // page returned with a success status counts as reaching the network.
                    LogActivity("响应数据: " + RedactSecrets(responseText));
                    LogActivity("========== 请求完成 ==========");

                    // 只要能拿到服务器响应（哪怕是业务错误），说明真的联上服务器了，通知宿主已联网。
                    try { AuthHostBridge.MarkNetworkOnline(); } catch { }

                    // A success-status body that does not start with { or [ after leading
                    // whitespace, such as an HTML page, becomes a failed T with a short text
                    // preview instead of a parse exception.
                    if (!LooksLikeJson(responseText))
                    {
                        LogActivity("服务器返回了非 JSON 内容");
                        return CreateUnexpectedResponseError<T>(responseText, null);
                    }

                    // Malformed JSON, or JSON that cannot map to T, throws JsonException and is
                    // caught below, returning a failed T rather than throwing.
                    var parsed = JsonConvert.DeserializeObject<T>(responseText);

                    // Any server_time in a successful body is handed on for clock calibration
                    // before the caller sees the response.
                    TryCalibrateClock(parsed);

                    return parsed;
                }
            }
            catch (JsonException jex)
            {
                // Reached when DeserializeObject fails on a success-status body; the caller gets a
                // failed T instead of an exception.
                LogActivity("JSON解析失败: " + jex.Message);
                return new T
                {
                    success = false,
                    error = "服务器响应格式错误，请检查服务器是否返回了HTML错误页面"
                };
            }
            catch (WebException webEx)
            {
                // 服务器返回了错误状态码（如402/403），但响应体里有 JSON 错误信息
                // 需要从响应流里读取并解析，否则用户只能看到"The operation has timed out"
                if (webEx.Response != null)
                {
                    // 走到这里同样说明已经联上服务器(只是返回了错误状态码),通知宿主已联网
                    try { AuthHostBridge.MarkNetworkOnline(); } catch { }
                    // Error statuses such as 402 or 403 arrive as a WebException with a Response.
                    // If that body is a JSON object it becomes the result, with its own success
                    // and error fields; for example a 403 body with error "Token无效" reaches
                    // CheckAuth like any other failure and clears the account.
                    try
                    {
                        using (var stream = webEx.Response.GetResponseStream())
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string errorBody = reader.ReadToEnd();
                            LogActivity("❌ HTTP错误响应体: " + errorBody);
                            // Only bodies starting with { are tried; an HTML error page or an
                            // empty body falls through to the generic messages below.
                            if (!string.IsNullOrEmpty(errorBody) && errorBody.TrimStart().StartsWith("{"))
                            {
                                var parsed = JsonConvert.DeserializeObject<T>(errorBody);
                                if (parsed != null)
                                {
                                    LogActivity("✅ 成功解析服务器业务错误: " + parsed.error);
                                    // Error bodies can carry server_time too, so calibration also
                                    // runs on this path.
                                    TryCalibrateClock(parsed);
                                    return parsed;
                                }
                            }
                        }
                    }
                    catch (Exception readEx)
                    {
                        // A failure to read or parse the body is logged, and the generic network
                        // message below is used instead.
                        LogActivity("⚠️ 解析错误响应体失败: " + readEx.Message);
                    }
                }

                // 无法解析为业务错误，给出通用网络错误提示
                string netErrMsg;
                if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    netErrMsg = "网络连接超时，请检查网络连接后重试";
                }
                else if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    netErrMsg = "无法连接到服务器，请检查网络连接";
                }
                else if (webEx.Status == WebExceptionStatus.ConnectFailure)
                {
                    netErrMsg = "无法连接到服务器，请稍后重试";
                }
                else
                {
                    // Worked example: an HTTP 500 with an HTML body gives "网络错误: " plus the
                    // exception text, then a new line with "HTTP 500 InternalServerError".
                    netErrMsg = "网络错误: " + webEx.Message;
                    // 补充 HTTP 状态码以便排查
                    var httpResp = webEx.Response as HttpWebResponse;
                    if (httpResp != null)
                    {
                        netErrMsg += $"\nHTTP {(int)httpResp.StatusCode} {httpResp.StatusCode}";
                    }
                }

                LogActivity("❌ " + netErrMsg);
                // The thrown type is Exception, not WebException; callers receive netErrMsg as
                // ex.Message and the original WebException as InnerException.
                throw new Exception(netErrMsg, webEx);
            }
        }

        /// <summary>
        /// 日志中隐去密码与令牌字段的值
        /// </summary>
        private static string RedactSecrets(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Only string values of keys named exactly password, new_password or token are masked,
            // quotes kept: "password": "abc" becomes "password": "***". A key such as access_token
            // does not match, since a quote must come right before the name, and numbers or nulls
            // stay as they are.
            return System.Text.RegularExpressions.Regex.Replace(text,
                @"(""(?:password|new_password|token)""\s*:\s*"")[^""]*("")", "$1***$2");
        }

        /// <summary>
        /// 把服务器响应带回的 server_time 交给宿主校准本地时钟，
        /// 用于防范系统时间回拨。server_time 未带时区时按 UTC 解析。
        /// </summary>
        private static void TryCalibrateClock(ApiResponse resp)
        {
            // Any exception is logged and swallowed, so calibration can never change the response
            // the caller receives.
            try
            {
                // A null response, or one without server_time, is skipped silently.
                if (string.IsNullOrEmpty(resp?.server_time)) return;
                DateTime serverNow;
                if (DateTime.TryParse(resp.server_time, null,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.RoundtripKind,
                        out serverNow))
                {
                    AuthHostBridge.MarkServerTime(serverNow.ToUniversalTime());
                }
            }
            catch (Exception ex)
            {
                LogActivity("[TryCalibrateClock] " + ex.Message);
            }
        }

        /// <summary>
        /// Only the first non-whitespace character is checked, so "{oops" passes here and then
        /// fails in DeserializeObject, where the JsonException catch handles it.
        /// </summary>
        private static bool LooksLikeJson(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText)) return false;

            string trimmed = responseText.TrimStart();
            return trimmed.StartsWith("{") || trimmed.StartsWith("[");
        }

        private static T CreateUnexpectedResponseError<T>(string responseText, HttpWebResponse httpResponse) where T : ApiResponse, new()
        {
            // The message has up to three parts: fixed text, the HTTP status when a response is
            // given, and a preview line; PostRequest passes no response, so only the first and
            // last appear there.
            string errorMessage = "服务器返回了非 JSON 内容";

            if (httpResponse != null)
            {
                errorMessage += $"（HTTP {(int)httpResponse.StatusCode} {httpResponse.StatusCode}）";
            }

            string preview = ExtractResponsePreview(responseText);
            if (!string.IsNullOrEmpty(preview))
            {
                errorMessage += "\n" + preview;
            }

            return new T
            {
                success = false,
                error = errorMessage
            };
        }

        /// <summary>
        /// Example: "&lt;html&gt;&lt;body&gt;&lt;h1&gt;Bad
        /// Gateway&lt;/h1&gt;&lt;/body&gt;&lt;/html&gt;" has each tag replaced by a space,
        /// whitespace collapsed and trimmed, giving "服务端摘要: Bad Gateway". Tags are stripped only
        /// when the trimmed text starts with &lt;, and anything over 160 characters is cut to 160
        /// with "..." appended.
        /// </summary>
        private static string ExtractResponsePreview(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText)) return "";

            string text = responseText.Trim();
            if (text.StartsWith("<"))
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, @"<[^>]+>", " ");
            }

            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
            if (text.Length > 160)
            {
                text = text.Substring(0, 160) + "...";
            }

            return string.IsNullOrEmpty(text) ? "" : $"服务端摘要: {text}";
        }

        /// <summary>
        /// WebClient creates a new request for each call, and overriding GetWebRequest is where a
        /// per-request Timeout can be set.
        /// </summary>
        private class TimeoutWebClient : WebClient
        {
            private readonly int _timeoutMs;

            public TimeoutWebClient(int timeoutMs)
            {
                _timeoutMs = timeoutMs;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                if (request != null)
                {
                    // HttpWebRequest.Timeout covers the synchronous request and response that
                    // UploadString performs.
                    request.Timeout = _timeoutMs;
                }
                return request;
            }
        }

        /// <summary>
        /// 将对象转换为 Form-Url-Encoded 格式
        /// </summary>
        private static string JsonToFormData(object obj)
        {
            // The object is round-tripped through JSON into a dictionary, so keys are the
            // serialized property names, and nested objects or arrays become Json.NET values whose
            // ToString gives their JSON text.
            var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(obj));
            var pairs = new List<string>();
            foreach (var kv in dict)
            {
                try
                {
                    // Null values and empty strings are dropped, so the key is absent rather than
                    // sent as key=; for example phone "138" with an empty referral_code yields
                    // just phone=138.
                    if (kv.Value == null || string.IsNullOrEmpty(kv.Key)) continue;
                    
                    // 确保Key和Value不会是null
                    string safeKey = kv.Key ?? "";
                    string safeValue = "";
                    
                    try
                    {
                        safeValue = kv.Value?.ToString() ?? "";
                    }
                    catch
                    {
                        safeValue = "";
                    }
                    
                    if (!string.IsNullOrEmpty(safeKey) && !string.IsNullOrEmpty(safeValue))
                    {
                        // WebUtility.UrlEncode turns spaces into + and reserved characters into
                        // percent escapes, so a value such as a&b stays one field.
                        string encodedKey = System.Net.WebUtility.UrlEncode(safeKey);
                        string encodedValue = System.Net.WebUtility.UrlEncode(safeValue);
                        pairs.Add(encodedKey + "=" + encodedValue);
                    }
                }
                catch (Exception ex)
                {
                    LogActivity("⚠️ 跳过无效的表单字段: " + ex.Message);
                    continue;
                }
            }
            LogActivity("📤 构建表单数据: " + string.Join("&", pairs));
            return string.Join("&", pairs);
        }

        /// <summary>
        /// 生成唯一机器码。
        /// 算法：处理器 ID +（首个非空物理磁盘序列号）+ 机器名 做 MD5；
        /// WMI 查询失败时退化到机器名 + 用户名 + CPU 核数。
        ///
        /// 持久化：第一次计算后把 machineId 写入 %APPDATA%\PelnoLin\BelsabexMachineId.txt，
        /// 以后启动直接读取，避免 WMI 失败时每次启动得到不同的 machineId。
        /// </summary>
        public static string GetMachineId()
        {
            // 1. 内存缓存优先（同一进程内的多次调用）
            if (!string.IsNullOrEmpty(_cachedMachineId)) return _cachedMachineId;

            // 2. 尝试磁盘缓存
            string persisted = LoadPersistedMachineId();
            // Any non-empty file content is used as the id after trimming, without checking its
            // form. Editing the file therefore changes the id, and the stored account fails the
            // machine check on its next load and is deleted.
            if (!string.IsNullOrEmpty(persisted))
            {
                _cachedMachineId = persisted;
                return _cachedMachineId;
            }

            // 3. 首次计算并持久化
            _cachedMachineId = ComputeMachineId();
            // If this write fails, the next process computes the id again; stable WMI data gives
            // the same result, but the fallback inputs may not.
            SavePersistedMachineId(_cachedMachineId);
            return _cachedMachineId;
        }

        /// <summary>
        /// 真正做 WMI 查询，失败退化到不稳定值。一次调用只在首次启动发生。
        /// </summary>
        private static string ComputeMachineId()
        {
            // The inner catch covers WMI failures; the outer one covers a failure inside the
            // fallback itself and drops the processor count from the input.
            try
            {
                try
                {
                    string cpuId = "";
                    string volumeSerial = "";

                    // Only the first processor returned is read.
                    using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    {
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            cpuId = queryObj["ProcessorId"]?.ToString() ?? "";
                            break;
                        }
                    }

                    // The loop skips media whose serial is empty or whitespace and stops at the
                    // first real one; if none has a serial, the empty string is used.
                    using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_PhysicalMedia"))
                    {
                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            volumeSerial = queryObj["SerialNumber"]?.ToString()?.Trim() ?? "";
                            if (!string.IsNullOrEmpty(volumeSerial)) break;
                        }
                    }

                    // Example: with no disk serial the input is the processor id, two dashes and
                    // the machine name, so renaming the computer changes the input and hence the
                    // id.
                    string combinedId = cpuId + "-" + volumeSerial + "-" + Environment.MachineName;
                    return ComputeMD5Hash(combinedId);
                }
                catch
                {
                    // WMI 查询失败时的回退方案
                    return ComputeMD5Hash(Environment.MachineName + Environment.UserName + Environment.ProcessorCount.ToString());
                }
            }
            catch
            {
                return ComputeMD5Hash(Environment.MachineName + Environment.UserName);
            }
        }

        /// <summary>
        /// 磁盘缓存文件路径：%APPDATA%\PelnoLin\BelsabexMachineId.txt
        /// 与配置文件共用 GetConfigPath 的目录。
        /// </summary>
        private static string GetMachineIdFilePath()
        {
            // GetConfigPath creates the folder if needed, so the id file always has a directory to
            // be written into.
            string dir = Path.GetDirectoryName(GetConfigPath());
            return Path.Combine(dir ?? "", "BelsabexMachineId.txt");
        }

        /// <summary>
        /// 载入磁盘缓存，文件不存在或为空返回 null
        /// </summary>
        private static string LoadPersistedMachineId()
        {
            try
            {
                string path = GetMachineIdFilePath();
                if (File.Exists(path))
                {
                    // utf8 读取，避免非 ASCII 路径乱码
                    string id = File.ReadAllText(path, Encoding.UTF8).Trim();
                    // Whitespace-only content counts as missing, which makes GetMachineId compute
                    // a fresh id.
                    if (!string.IsNullOrEmpty(id)) return id;
                }
            }
            catch
            {
                // 任意 IO 异常都视为缓存不可用，让上层 fallback 到 WMI
            }
            return null;
        }

        private static void SavePersistedMachineId(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                string path = GetMachineIdFilePath();
                File.WriteAllText(path, id, Encoding.UTF8);
            }
            catch
            {
                // 写盘失败不致命 —— 没有磁盘缓存只是每次启动都重算
            }
        }

        /// <summary>
        /// 计算字符串的 MD5 哈希
        /// </summary>
        private static string ComputeMD5Hash(string input)
        {
            // An empty input is replaced by a tick-based text, so two such calls give different
            // hashes.
            if (string.IsNullOrEmpty(input)) input = "default-machine-id-" + DateTime.Now.Ticks.ToString();
            
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                // BitConverter gives upper-case pairs joined by dashes, such as "AB-0F"; removing
                // dashes and lowering gives "ab0f". An MD5 digest is 16 bytes, so the result is
                // always 32 lowercase hex characters.
                return BitConverter.ToString(hash)
                    .Replace("-", "")
                    .ToLower();
            }
        }

        /// <summary>
        /// 保存用户配置
        /// </summary>
        private static void SaveUserConfig(dynamic response, string phone)
        {
            // The response is dynamic so both PhoneLoginResponse and VerifyCodeResponse can be
            // passed; each must expose expire_date, days_left, token, user_id and user_type, or
            // member access fails at run time.
            lock (_lockObject)
            {
                DateTime expireDate;
                int daysLeft;

                try
                {
                    // 解析过期时间
                    object expireValue = response.expire_date;
                    // Example: a missing or empty expire date, as an activation without expire
                    // produces, gives an expiry 100 years from now; a text that Parse rejects
                    // under the current culture gives the same.
                    if (expireValue != null && !string.IsNullOrEmpty(expireValue.ToString()))
                    {
                        expireDate = DateTime.Parse(expireValue.ToString());
                    }
                    else
                    {
                        expireDate = DateTime.Now.AddYears(100); // 默认永久
                    }
                }
                catch
                {
                    expireDate = DateTime.Now.AddYears(100);
                }

                // 默认 daysLeft
                daysLeft = 0;

                try
                {
                    if (response.days_left != null)
                    {
                        // A value that Convert cannot turn into an int falls back to 0, which
                        // GetRemainingDays does not use, computing days from ExpireDate instead.
                        daysLeft = Convert.ToInt32(response.days_left);
                    }
                }
                catch
                {

                    daysLeft = 0;
                }

                // 保存令牌
                string tokenStr = response.token != null ? response.token.ToString() : "";

                // 保存用户ID
                int userId = Convert.ToInt32(response.user_id);

                // 保存用户类型
                string userType = response.user_type != null ? response.user_type.ToString() : "free";

                // Convert.ToInt32(user_id) above is outside any try, so if it throws, the previous
                // _currentUser is kept and the exception reaches the caller's catch. The
                // Fingerprint is computed below, before the file is written, as SaveConfigToFile
                // does.
                _currentUser = new UserConfig
                {
                    Token = (string)(tokenStr ?? ""),
                    UserId = userId,
                    UserType = (string)(userType ?? "free"),
                    ExpireDate = expireDate,
                    Phone = (string)(phone ?? ""),
                    LastLogin = DateTime.Now,
                    MachineId = (string)(GetMachineId() ?? "unknown"),
                    DaysLeft = daysLeft
                };

                // 保存到文件
                try
                {
                    string configPath = GetConfigPath();
                    _currentUser.Fingerprint = ComputeFingerprint(_currentUser);
                    string json = JsonConvert.SerializeObject(_currentUser, Formatting.Indented);
                    // A write failure is only logged: the account then exists in memory for this
                    // process but not after a restart.
                    File.WriteAllText(configPath, json, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    LogActivity("保存配置失败: " + ex.Message);
                }

                // 刚通过服务器校验(输入激活码/登录必然联网成功) → 记录联网在线时间
                AuthHostBridge.MarkOnlineVerified();
            }
            // Raised after the lock is released, so handlers run without this thread holding
            // _lockObject.
            RaiseAuthStateChanged();
        }

        /// <summary>
        /// 保存当前配置到文件
        /// </summary>
        private static void SaveConfigToFile()
        {
            // RefreshUserStatus and VerifyLocalCacheIntegrity call this while already holding the
            // lock; taking it again is re-entrant.
            lock (_lockObject)
            {
                try
                {
                    if (_currentUser == null) return;
                    // 写盘前按当前字段重新计算指纹
                    _currentUser.Fingerprint = ComputeFingerprint(_currentUser);
                    string configPath = GetConfigPath();
                    string json = JsonConvert.SerializeObject(_currentUser, Formatting.Indented);
                    File.WriteAllText(configPath, json, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    LogActivity("保存配置失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 计算 UserConfig 关键字段的 HMAC-SHA256 指纹(Base64)。
        /// 密钥 = (_fingerprintKey 与 SHA256(machineId) 前 16 字节异或)
        ///      + SHA256(machineId) 后 16 字节,换机即失配。
        /// ExpireDate 直接参与指纹,篡改 → 指纹不匹配 → 清缓存、强制重连。
        /// </summary>
        private static string ComputeFingerprint(UserConfig c)
        {
            try
            {
                if (c == null) return null;

                // 最终密钥 = DLL 内嵌段与 SHA256(machineId) 派生
                byte[] mid = System.Security.Cryptography.SHA256.Create()
                    .ComputeHash(System.Text.Encoding.UTF8.GetBytes(c.MachineId ?? ""));
                // Key layout, 32 bytes: bytes 0–15 are _fingerprintKey XOR the first 16 bytes of
                // SHA256(MachineId), and bytes 16–31 are the last 16 hash bytes unchanged.
                // _fingerprintKey must hold at least 16 bytes or the loop throws and the method
                // returns null.
                byte[] derivedKey = new byte[32];
                for (int i = 0; i < 16; i++) derivedKey[i] = (byte)(_fingerprintKey[i] ^ mid[i]);
                for (int i = 16; i < 32; i++) derivedKey[i] = mid[i];
                // Only the first 8 token characters take part: a token "ABCDEFGH1234" contributes
                // "ABCDEFGH", a 5-character token contributes all 5, and a null or empty token
                // contributes nothing.
                string tokenPrefix = string.IsNullOrEmpty(c.Token)
                    ? ""
                    : (c.Token.Length <= 8 ? c.Token : c.Token.Substring(0, 8));

                // Phone, DaysLeft and LastLogin are not in the input, so changing them leaves the
                // fingerprint unchanged. ExpireDate uses the round-trip "o" form with full ticks
                // and kind, so it must come back from the JSON file identical for the comparison
                // to match.
                string raw =
                    (c.MachineId ?? "") + "|" +
                    c.UserId.ToString() + "|" +
                    (c.UserType ?? "") + "|" +
                    c.ExpireDate.ToString("o") + "|" +
                    tokenPrefix;

                using (var hmac = new HMACSHA256(derivedKey))
                {
                    byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    return Convert.ToBase64String(hash);
                }
            }
            catch
            {
                // Any failure gives null, which VerifyLocalCacheIntegrity then sees as different
                // from a stored fingerprint.
                return null;
            }
        }

        /// <summary>
        /// 验证 UserConfig 指纹 + MachineId 一致性。
        /// 机器不同时一定失败(机器绑定);指纹不匹配视为被篡改。
        /// 旧版本配置（Fingerprint 为空）兼容通过，同时补上指纹。
        /// </summary>
        private static bool VerifyLocalCacheIntegrity()
        {
            // Called only from LoadConfig, which holds the lock and deletes the file when this
            // returns false.
            if (_currentUser == null) return false;

            // 1. 当前机器指纹检查（最强信号，旧配置也走这一支）
            string expected = GetMachineId();
            // An empty stored MachineId also fails; the comparison is ordinal, so a case
            // difference counts as a mismatch.
            if (string.IsNullOrEmpty(_currentUser.MachineId)
                || !string.Equals(_currentUser.MachineId, expected, StringComparison.Ordinal))
            {
                LogActivity("缓存机器 ID 不匹配，视为非法");
                return false;
            }

            // 2. 关键字段指纹检查（反作弊加固）
            if (string.IsNullOrEmpty(_currentUser.Fingerprint))
            {
                // 兼容旧 token：补一份新指纹，下次走完整校验
                _currentUser.Fingerprint = ComputeFingerprint(_currentUser);
                // The save recomputes the fingerprint before writing; if it fails, the file stays
                // without one and the next load takes this branch again.
                try { SaveConfigToFile(); } catch {}
                return true;
            }

            string actual = ComputeFingerprint(_currentUser);
            // A null result from ComputeFingerprint also fails here, since the stored value is
            // non-empty.
            if (actual != _currentUser.Fingerprint)
            {
                LogActivity("缓存 Fingerprint 校验失败，视为非法");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 从文件加载配置
        /// </summary>
        private static void LoadConfig()
        {
            lock (_lockObject)
            {
                try
                {
                    string configPath = GetConfigPath();
                    // A missing file leaves _currentUser null without logging, which is the normal
                    // signed-out state.
                    if (File.Exists(configPath))
                    {
                        string json = File.ReadAllText(configPath, Encoding.UTF8);
                        // A file holding the JSON literal null gives null here and is not deleted;
                        // malformed JSON throws and ends in the catch below.
                        _currentUser = JsonConvert.DeserializeObject<UserConfig>(json);

                        // 完整性检查：任意篡改 → 清缓存，强制走联网重新校验
                        if (_currentUser != null && !VerifyLocalCacheIntegrity())
                        {
                            _currentUser = null;
                            // Deleting the file makes later reads find nothing instead of failing
                            // the check again; if the delete fails, the next read repeats the
                            // check.
                            try { File.Delete(configPath); } catch {}
                            return;
                        }

                        // 通过本地完整性 + 属于已激活态(有 Token) → 用 LastLogin 作为上次联网时间回填基线
                        if (_currentUser != null && !string.IsNullOrEmpty(_currentUser.Token))
                        {
                            // Only accounts with a non-empty token report a baseline, using
                            // LastLogin, which SaveUserConfig sets at each successful sign-in.
                            AuthHostBridge.BackfillOnlineVerifyBaseline(_currentUser.LastLogin);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The unreadable file is kept, so every later CurrentUser read retries the
                    // parse and logs this again.
                    LogActivity("加载配置失败: " + ex.Message);
                    _currentUser = null;
                }
            }
        }

        /// <summary>
        /// 清除配置
        /// </summary>
        private static void ClearConfig()
        {
            // The in-memory account and the file are cleared together under the lock;
            // OfflineToken.Clear runs afterwards, once the lock is released.
            lock (_lockObject)
            {
                _currentUser = null;
                try
                {
                    string configPath = GetConfigPath();
                    if (File.Exists(configPath))
                    {
                        File.Delete(configPath);
                    }
                }
                catch (Exception ex)
                {
                    LogActivity("清除配置失败: " + ex.Message);
                }
            }
            // 登出/失效时同时清掉离线令牌。锁外执行避免潜在死锁。
            try { OfflineToken.Clear(); }
            catch (Exception ex) { LogActivity("清除离线令牌失败: " + ex.Message); }
        }

        /// <summary>
        /// 获取配置文件路径
        /// </summary>
        internal static string GetConfigPath()
        {
            // Resolves to the roaming application-data folder plus PelnoLin; the directory is
            // created on demand, so any caller, including each LogActivity call, may create it.
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelnoLin"
            );
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }
            return Path.Combine(appDataPath, CONFIG_FILE);
        }

        /// <summary>
        /// 检查Token是否过期
        /// </summary>
        private static bool IsTokenExpired()
        {
            if (CurrentUser == null || CurrentUser.ExpireDate == null) return true;

            // Compares against the local clock, so a changed system time shifts the result.
            return DateTime.Now > CurrentUser.ExpireDate;
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        private static void LogActivity(string message)
        {
            try
            {
                // Each message opens, appends to and closes auth_log.txt in the config folder; any
                // failure is swallowed, so logging never breaks the caller.
                string logPath = Path.Combine(Path.GetDirectoryName(GetConfigPath()), "auth_log.txt");
                string log = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(logPath, log, Encoding.UTF8);
            }
            catch { }
        }
    }
}
