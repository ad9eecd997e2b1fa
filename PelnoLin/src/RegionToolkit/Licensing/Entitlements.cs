/*
 * Decides whether the current session may use a Feature. It reads host state from AuthHostBridge,
 * offline-token state from OfflineToken and the signed-in user from AuthService. Check runs an
 * ordered chain: clock sentinel, host feature code, valid offline token, login, tier presence,
 * expiry, then the tier's feature set. It reports the first failure as a DenyReason. Has and
 * SilentRequire return only the bool, while Require also shows the host upgrade dialog on denial
 * and passes a LicenseGuard checkpoint on success. EffectiveMode derives a Mode from much of the
 * same state, and IsEnvironmentalIssue groups the reasons.
 */
using System;
using System.Collections.Generic;
using RegionToolkit;
using PelnoLin.Auth;
using PelnoLin.Licensing;

namespace RegionToolkit.Licensing
{
    /// <summary>
    /// 权限判断入口。所有调用点统一查这里。
    ///
    /// 判断依据：宿主注入的功能码、离线 token，以及当前用户的 (UserType, ExpireDate)。
    /// UserType 驱动 Feature 集合，ExpireDate 做过期校验。
    /// </summary>
    public static class Entitlements
    {
        /// <summary>公开套餐页 URL</summary>
        public const string PricingUrl = "https://pelnolin.example/user/pricing";

        /// <summary>付费套餐（含试用）</summary>
        private static readonly HashSet<string> PaidTiers =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "trial", "monthly", "yearly", "lifetime" };

        /// <summary>
        /// UserType → Feature 集合映射。
        /// 每个付费套餐都含全部 Feature。
        /// </summary>
        private static readonly Dictionary<string, HashSet<Feature>> TierFeatures =
            BuildTierFeatures();

        /// <summary>
        /// Static initializers run in declaration order, and PaidTiers is declared above
        /// TierFeatures, so it is already filled here. Each paid tier maps to one shared set
        /// holding every Feature value, so for a paid tier the lookup in Check always finds the
        /// feature. The dictionary ignores case, so "Yearly" matches "yearly".
        /// </summary>
        private static Dictionary<string, HashSet<Feature>> BuildTierFeatures()
        {
            var allFeatures = new HashSet<Feature>((Feature[])Enum.GetValues(typeof(Feature)));

            var dict = new Dictionary<string, HashSet<Feature>>(StringComparer.OrdinalIgnoreCase);
            foreach (var tier in PaidTiers) dict[tier] = allFeatures;
            return dict;
        }

        /// <summary>
        /// 判断当前用户是否属于付费套餐（含试用）。
        /// 未登录返回 false。
        /// </summary>
        public static bool IsPaidUser()
        {
            var user = AuthService.CurrentUser;
            // Both a CurrentUser and IsLoggedIn are required; a user object present while logged
            // out counts as not paid.
            if (user == null || !AuthService.IsLoggedIn) return false;
            var t = user.UserType;
            return !string.IsNullOrEmpty(t) && PaidTiers.Contains(t);
        }

        public static bool Has(Feature feature)
        {
            DenyReason reason;
            return Check(feature, out reason);
        }

        // ====================
        // Check 产出的拒绝原因。UI 层按此分别引导登录/续费/网络重试
        // ====================
        public enum DenyReason
        {
            None = 0,
            NoFeatureTier,       // 真的没权限（需要升级）
            NotLoggedIn,         // 需要登录
            AccountExpired,      // 账号过期（需要续费）
            [Obsolete("信任期已取消，Check 不再产出此值。保留枚举仅为兼容旧外部代码。")]
            OnlineTrustExpired,
            OfflineNoLicense,    // 离线且无离线授权
            OfflineTokenExpired, // 离线 token 过期
            ClockTampered,       // 系统时间被篡改
        }

        /// <summary>
        /// 当前生效的工作模式
        /// </summary>
        public enum Mode
        {
            Online = 0,              // 在线，按账户权限放行
            OfflineWithToken = 1,    // 离线，离线 token 有效期内 → 允许使用
            OfflineNoLicense = 2,    // 离线，无离线 token → 拒绝
            OfflineTokenExpired = 3, // 离线，离线 token 已过期 → 拒绝
            NotLoggedInOffline = 4,  // 未登录 + 离线 → 拒绝
            AccountExpired = 5,      // 账户已过期 → 拒绝
        }

        public static bool Check(Feature feature, out DenyReason reason)
        {
            reason = DenyReason.None;
            try
            {
                // 时钟篡改检测
                if (AuthHostBridge.GetLocalSecureTime() == DateTime.MaxValue)
                {
                    // The host's secure-time source returning DateTime.MaxValue is the tamper
                    // signal. Testing it first means no other path can grant access in that state.
                    reason = DenyReason.ClockTampered;
                    return false;
                }

                // 宿主注入的功能码快速路径
                if (AuthHostBridge.HasFeatureCode(feature.ToString()))
                    return true;

                // 离线 token 路径
                if (OfflineToken.IsValid()) return true;

                // This point is reached only when neither the host feature code nor a valid
                // offline token granted access. Those two paths skip the login, tier and expiry
                // checks entirely.
                var user = AuthService.CurrentUser;
                if (user == null || !AuthService.IsLoggedIn)
                {
                    reason = DenyReason.NotLoggedIn;
                    return false;
                }

                var userType = user.UserType;  // 以下判断均基于 UserType
                if (string.IsNullOrEmpty(userType))
                {
                    reason = DenyReason.NoFeatureTier; // 已登录但无套餐 —— 真的没权限
                    return false;
                }

                // 过期检查：lifetime 不过期，未设置的 ExpireDate 不视为过期
                var tier = userType;
                // Example: tier "monthly" with ExpireDate one day before the secure time yields
                // AccountExpired. Tier "LIFETIME" skips this block whatever its date, and an unset
                // ExpireDate (default(DateTime)) never counts as expired.
                if (!string.Equals(tier, "lifetime", StringComparison.OrdinalIgnoreCase))
                {
                    // isPermanent is true exactly when the user has a set expiry that has already
                    // passed.
                    bool isPermanent = user.ExpireDate != default(DateTime)
                        && user.ExpireDate < AuthHostBridge.GetLocalSecureTime();
                    if (isPermanent)
                    {
                        reason = DenyReason.AccountExpired;
                        return false;
                    }
                }

                HashSet<Feature> tierSet;
                // A logged-in type outside PaidTiers, such as "free", has no entry here and is
                // denied with NoFeatureTier.
                if (!TierFeatures.TryGetValue(userType, out tierSet) || !tierSet.Contains(feature))
                {
                    reason = DenyReason.NoFeatureTier;
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // Any exception is reported as NoFeatureTier, not as an environmental reason.
                reason = DenyReason.NoFeatureTier;
                return false;
            }
        }

        /// <summary>
        /// 计算当前有效状态。
        /// </summary>
        public static Mode EffectiveMode()
        {
            try
            {
                // A valid offline token decides the mode before online status, login or expiry are
                // checked.
                if (OfflineToken.IsValid()) return Mode.OfflineWithToken;

                bool online = AuthHostBridge.IsOnline();
                bool hasExpiredToken = OfflineToken.HasExpiredToken();

                var user = AuthService.CurrentUser;
                if (user == null || !AuthService.IsLoggedIn)
                {
                    // A user who is not logged in but online still gets Online, so Online alone
                    // does not mean someone is signed in.
                    return online ? Mode.Online : Mode.NotLoggedInOffline;
                }

                var userType = user.UserType;
                bool paidUser = !string.IsNullOrEmpty(userType) && PaidTiers.Contains(userType);
                if (!paidUser)
                {
                    // A logged-in user without a paid tier also gets Online, whatever the network
                    // state.
                    return Mode.Online;
                }

                // 付费用户过期优先判——即使在线也要提示
                if (!string.Equals(userType, "lifetime", StringComparison.OrdinalIgnoreCase))
                {
                    if (user.ExpireDate != default(DateTime)
                        && user.ExpireDate < AuthHostBridge.GetLocalSecureTime())
                    {
                        return Mode.AccountExpired;
                    }
                }

                if (online) return Mode.Online;
                // Example: an offline, unexpired paid user with a lapsed token gets
                // OfflineTokenExpired, and one with no token gets OfflineNoLicense.
                return hasExpiredToken ? Mode.OfflineTokenExpired : Mode.OfflineNoLicense;
            }
            catch (Exception)
            {
                // Unlike Check, a failure here falls back to Online rather than to a denial.
                return Mode.Online;
            }
        }

        /// <summary>
        /// 需要权限时调用：未授权则通过宿主弹出升级提示，返回 false；
        /// 授权时经过一次 LicenseGuard 检查点。
        /// </summary>
        public static bool Require(Feature feature)
        {
            DenyReason reason;
            if (Check(feature, out reason))
            {
                // When this call lands on LicenseGuard's 50th-call full verification, the feature
                // name is also checked against HasFeatureCode there.
                LicenseGuard.Checkpoint(feature.ToString());
                return true;
            }
            // The reason from Check is passed to the host, which decides how to show it.
            AuthHostBridge.ShowUpgradeDialog(feature, reason);
            return false;
        }

        /// <summary>
        /// 静默判断：只返回是否授权，**不弹弹窗**。
        /// </summary>
        public static bool SilentRequire(Feature feature)
        {
            return Has(feature);
        }

        /// <summary>
        /// 判断失败原因是否属于"环境而非权限"（离线/离线 token 过期/时钟被拨）。
        /// </summary>
        public static bool IsEnvironmentalIssue(DenyReason reason)
        {
            switch (reason)
            {
#pragma warning disable CS0618
                case DenyReason.OnlineTrustExpired:
#pragma warning restore CS0618
                case DenyReason.OfflineNoLicense:
                case DenyReason.OfflineTokenExpired:
                case DenyReason.ClockTampered:
                    return true;
                default:
                    // None, NotLoggedIn, AccountExpired and NoFeatureTier all return false.
                    return false;
            }
        }
    }
}
