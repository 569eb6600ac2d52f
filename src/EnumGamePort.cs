namespace dcjhelper
{
    /// <summary>
    /// 游戏类型 值为端口偏移(主端口8484+值 安全策略端口8585+值)
    /// </summary>
    public enum EnumGamePort
    {
        XYJ = 0
    }
}
