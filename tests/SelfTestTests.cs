/*
 * Checks that SelfTest.Run reports twelve checks and passes the listed ones. It also checks that
 * the user's saved whitelist and clean history are put back afterwards, both in memory and on
 * disk.
 */
using DradeLix.Core;

namespace DradeLix.Tests;

public class SelfTestTests
{
    [Fact]
    public void SelfTestReportsTwelveChecksAndThoseThatNeedNoWindowsPass()
    {
        // The user's whitelist and clean history outlive the run.
        SettingsStore.Current.Whitelist = new List<string> { @"C:\Mine" };
        SettingsStore.Save();
        CleanHistory.Clear();
        CleanHistory.Append(new CleanRecord { ItemCount = 1 });
        CleanHistory.Append(new CleanRecord { ItemCount = 2 });

        var lines = SelfTest.Run().Split(Environment.NewLine);

        // The last line carries the pass tally out of 12.
        Assert.Contains("/12 通过", lines[^1]);
        // The nine listed checks must pass; the other three are not asserted.
        foreach (var name in new[]
        {
            "设置持久化", "白名单通配符匹配", "扫描时白名单过滤", "清理历史记录", "扫描引擎",
            "重复文件查找", "Treemap 布局算法", "清理（直接删除）", "更新缓存服务检测",
        })
            Assert.Contains(lines, l => l.StartsWith("[PASS] " + name));
        Assert.Equal(new[] { @"C:\Mine" }, SettingsStore.Current.Whitelist);
        // JSON escapes the backslash, so the file holds C:\\Mine.
        Assert.Contains(@"C:\\Mine", File.ReadAllText(Path.Combine(TestEnvironment.LocalAppData, "DradeLix", "settings.json")));
        Assert.Equal(new[] { 2, 1 }, CleanHistory.Load().Select(r => r.ItemCount));
        SettingsStore.Current.Whitelist.Clear();
        SettingsStore.Save();
        CleanHistory.Clear();
    }
}
