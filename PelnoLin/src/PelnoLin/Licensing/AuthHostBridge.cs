using System;
using RegionToolkit.Licensing;

namespace PelnoLin.Licensing
{
    /// <summary>
    /// 授权层 ↔ 宿主窗体层的回调桥。
    /// 授权层不依赖 UI，需要的宿主状态（可信时间、在线标志、许可缓存、升级弹窗）
    /// 通过下面的公开 Func/Action 字段注入；宿主启动时应覆盖这些字段。
    /// 未注入时使用下面给出的默认实现。
    /// </summary>
    public static class AuthHostBridge
    {
        /// <summary>
        /// 授权层本地可信时间出口。
        /// 默认实现返回 DateTime.Now。
        /// </summary>
        public static Func<DateTime> GetLocalSecureTime = () => DateTime.Now;

        /// <summary>
        /// 宿主注入：网络在线时调用。默认为空实现。
        /// </summary>
        public static Action MarkNetworkOnline = () => { };

        /// <summary>
        /// 宿主注入：授权确认有效时调用。默认为空实现。
        /// </summary>
        public static Action MarkOnlineVerified = () => { };

        /// <summary>
        /// 宿主注入：回填服务器时间。默认为空实现。
        /// </summary>
        public static Action<DateTime> MarkServerTime = _ => { };

        /// <summary>
        /// 宿主注入：回填在线验证基准时间。默认为空实现。
        /// </summary>
        public static Action<DateTime> BackfillOnlineVerifyBaseline = _ => { };

        /// <summary>
        /// 宿主注入：让权限状态尽快刷新。默认为空实现。
        /// </summary>
        public static Action BoostEntitlementRefresh = () => { };

        /// <summary>
        /// 宿主注入：客户端是否在线。默认 true。
        /// 供 EffectiveMode 分辨 Online / 离线模式。
        /// </summary>
        public static Func<bool> IsOnline = () => true;

        /// <summary>
        /// 宿主注入：当前是否已授权。默认 false。
        /// </summary>
        public static Func<bool> IsLicensedFlag = () => false;

        /// <summary>
        /// 宿主注入：是否拥有指定功能码。默认 false。
        /// </summary>
        public static Func<string, bool> HasFeatureCode = _ => false;

        /// <summary>
        /// 宿主注入：当前缓存的许可码。
        /// 仅用于 LicenseGuard 的状态哈希。默认 null。
        /// </summary>
        public static Func<string> CachedLicenseCode = () => null;

        /// <summary>
        /// 宿主注入：服务器下发的过期日期。
        /// 默认 null，此时 LicenseGuard 的过期检查视为失败。
        /// </summary>
        public static Func<DateTime?> CachedExpireDate = () => null;

        /// <summary>
        /// 宿主注入：当前许可状态的整数编码，仅用于 LicenseGuard 的状态哈希。
        /// 默认 0。
        /// </summary>
        public static Func<int> GetLicenseStatusCode = () => 0;

        /// <summary>
        /// 宿主注入：拒绝权限时的 UI 回调，由宿主执行实际展示。
        /// 默认为空实现。
        /// </summary>
        public static Action<Feature, Entitlements.DenyReason> ShowUpgradeDialog = (_, __) => { };
    }
}
