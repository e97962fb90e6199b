/*
 * Tests that the repository, provider and migrator report events and exceptions to the log set by
 * 用户设置诊断.配置, that a throwing log leaves their results unchanged, and that a migrator given its own
 * log reports there instead.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using 用户设置存储;

public class 诊断测试
{
	[Fact]
	public void 仓库提供程序和迁移器的事件与异常都报给配置的日志()
	{
		var 日志 = new 记录日志();
		用户设置诊断.配置(日志);
		try
		{
			var 仓库 = 测试环境.打开仓库();
			var 设置 = new 测试设置();
			new 旧用户设置迁移器().尝试执行(仓库, 设置.Properties, new[] { "x" }.Select<string, string>(x => { throw new IOException(); }));
			仓库.批量保存(new[] { 测试环境.行("次数", "1") });
			Assert.Equal(7, 设置.次数);

			Assert.Contains("仓储初始化/完成", 日志.条目);
			Assert.Contains("Provider读取/单项转换失败使用默认值", 日志.条目);
			Assert.Contains("/迁移开始", 日志.条目);
			Assert.Contains("旧设置迁移/迁移失败待重试", 日志.条目);

			// From here every log entry throws, yet reading, deleting and migrating must behave as
			// before.
			日志.抛出 = true;
			Assert.Equal(7, new 测试设置().次数);
			仓库.删除(new[] { "次数" });
			Assert.Equal("待重试", new 旧用户设置迁移器().尝试执行(仓库, 设置.Properties, new[] { "x" }.Select<string, string>(x => { throw new IOException(); })).状态);
		}
		finally
		{
			用户设置诊断.恢复默认日志();
		}

		日志.条目.Clear();
		测试环境.打开仓库();
		// After 恢复默认日志 the recording log receives no further entries.
		Assert.Empty(日志.条目);
	}

	[Fact]
	public void 迁移器自带日志时报给它()
	{
		var 全局 = new 记录日志();
		var 自带 = new 记录日志 { 抛出 = true };
		用户设置诊断.配置(全局);
		try
		{
			var 仓库 = 测试环境.打开仓库();
			全局.条目.Clear();
			new 旧用户设置迁移器(自带).执行(仓库, new 测试设置().Properties, null);
		}
		finally
		{
			用户设置诊断.恢复默认日志();
		}
		Assert.Contains("/迁移完成", 自带.条目);
		Assert.DoesNotContain(全局.条目, x => x.EndsWith("迁移完成"));
	}
}
