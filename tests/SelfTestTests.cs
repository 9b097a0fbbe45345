using DradeLix.Core;

namespace DradeLix.Tests;

public class SelfTestTests
{
    [Fact]
    public void SelfTestReportsTwelveChecksAndThoseThatNeedNoWindowsPass()
    {
        var lines = SelfTest.Run().Split(Environment.NewLine);

        Assert.Contains("/12 通过", lines[^1]);
        foreach (var name in new[]
        {
            "设置持久化", "白名单通配符匹配", "扫描时白名单过滤", "清理历史记录", "扫描引擎",
            "重复文件查找", "Treemap 布局算法", "清理（直接删除）", "更新缓存服务检测",
        })
            Assert.Contains(lines, l => l.StartsWith("[PASS] " + name));
    }
}
