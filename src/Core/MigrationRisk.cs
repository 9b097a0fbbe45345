namespace DradeLix.Core
{
    /// <summary>目录迁移的风险等级。</summary>
    public enum MigrationRisk { Allowed, Caution, Blocked }
}
