namespace RegionToolkit.Licensing
{
    /// <summary>
    /// 受授权控制的功能。Entitlements 按 UserType 映射到这些功能，
    /// 拒绝时连同 DenyReason 交给 AuthHostBridge.ShowUpgradeDialog。
    /// </summary>
    public enum Feature
    {
        BatchPrint,  // 批量打印
        JoinLine,    // 主模块 joinLineReserve
        RegionTools, // RegionToolkit
    }
}
