/*
 * Gates operations on license state read through AuthHostBridge. Checkpoint counts calls. Every
 * 50th call runs FullVerification, which checks the licensed flag, an optional feature code and
 * expiry; other calls run QuickVerify, which checks the licensed flag and expiry. Both paths share
 * _lastStatusHash under _lockObject, where zero means no snapshot is held yet; ResetCounter
 * returns to that state. Each path turns any exception into false.
 */
using System.Threading;

namespace RegionToolkit
{
    /// <summary>
    /// 许可验证守卫
    /// 在关键操作时进行验证，防止通过修改 IL/JS 绕过验证
    /// </summary>
    public static class LicenseGuard
    {
        /// <summary>
        /// Changed only through Interlocked. Past int.MaxValue it wraps to a negative value, and C#
        /// remainder then gives 0 only at exact multiples of 50, so the 50-call rhythm can shift
        /// across the wrap.
        /// </summary>
        private static int _operationCount = 0;
        private static int _lastStatusHash = 0;
        private static readonly object _lockObject = new object();
        private const int VERIFICATION_INTERVAL = 50;

        /// <summary>
        /// 许可状态检查点
        /// 在关键操作前调用，如果验证失败则返回 false
        /// </summary>
        public static bool Checkpoint(string feature = null)
        {
            try
            {
                // 每 N 次操作进行一次完整验证
                if (Interlocked.Increment(ref _operationCount) % VERIFICATION_INTERVAL == 0)
                {
                    // Example: calls 1 to 49 take QuickVerify, call 50 runs the full check with
                    // the given feature, and call 51 is quick again.
                    return FullVerification(feature);
                }

                // 其他操作进行快速验证
                return QuickVerify();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 快速验证：检查许可状态和过期时间
        /// </summary>
        internal static bool QuickVerify()
        {
            try
            {
                int currentHash = ComputeStatusHash();
                lock (_lockObject)
                {
                    // Zero means there is no snapshot. That holds on the first call, after
                    // ResetCounter, or when ComputeStatusHash returned 0 (including its catch
                    // path); in the last case the next call takes this branch again.
                    if (_lastStatusHash == 0)
                    {
                        _lastStatusHash = currentHash;
                        // 首次快速验证：仅检查许可标志
                        return PelnoLin.Licensing.AuthHostBridge.IsLicensedFlag();
                    }

                    bool licensed = PelnoLin.Licensing.AuthHostBridge.IsLicensedFlag();
                    if (licensed)
                    {
                        // 已授权：检查过期
                        var cachedExpire = PelnoLin.Licensing.AuthHostBridge.CachedExpireDate();
                        // A null expiry counts as expired. Expiry is compared only when licensed;
                        // an unlicensed state falls through and returns false through licensed
                        // below.
                        if (cachedExpire == null || cachedExpire < PelnoLin.Licensing.AuthHostBridge.GetLocalSecureTime())
                            return false;
                    }

                    // The snapshot is stored only when the expiry check passed or the state is
                    // unlicensed.
                    _lastStatusHash = currentHash;
                    return licensed;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 完整验证：检查许可状态、功能权限、过期时间
        /// </summary>
        private static bool FullVerification(string feature)
        {
            try
            {
                if (!PelnoLin.Licensing.AuthHostBridge.IsLicensedFlag())
                    return false;

                // A null or empty feature, as from Checkpoint() called with no argument, skips the
                // feature-code check.
                if (!string.IsNullOrEmpty(feature))
                {
                    if (!PelnoLin.Licensing.AuthHostBridge.HasFeatureCode(feature))
                        return false;
                }

                var expireDate = PelnoLin.Licensing.AuthHostBridge.CachedExpireDate();
                if (expireDate == null)
                    return false;

                if (expireDate < PelnoLin.Licensing.AuthHostBridge.GetLocalSecureTime())
                    return false;

                // The snapshot is refreshed only after every check above has passed.
                lock (_lockObject)
                {
                    _lastStatusHash = ComputeStatusHash();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 计算当前状态的哈希值
        /// </summary>
        private static int ComputeStatusHash()
        {
            try
            {
                int status = PelnoLin.Licensing.AuthHostBridge.GetLicenseStatusCode();
                var expireDate = PelnoLin.Licensing.AuthHostBridge.CachedExpireDate();
                string code = PelnoLin.Licensing.AuthHostBridge.CachedLicenseCode() ?? "";

                // Example: status 1 with no expiry gives 17*31+1 = 528, then 528*31+0 = 16368,
                // then 16368*31 = 507408 plus the license code's string hash. Overflow wraps
                // instead of throwing.
                unchecked
                {
                    int hash = 17;
                    hash = hash * 31 + status;
                    hash = hash * 31 + (expireDate?.GetHashCode() ?? 0);
                    hash = hash * 31 + code.GetHashCode();
                    return hash;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 强制重置操作计数器
        /// </summary>
        internal static void ResetCounter()
        {
            // After this, the next Checkpoint counts as call 1, so the next full verification
            // comes 50 calls later, and the next QuickVerify takes its first-call branch.
            Interlocked.Exchange(ref _operationCount, 0);
            lock (_lockObject) { _lastStatusHash = 0; }
        }
    }
}
