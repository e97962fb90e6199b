/*
 * Tests 数据库用户设置提供程序 through 测试设置. They cover user-scoped values read from the database, with
 * defaults for missing or mistyped rows, and application-scoped values left to the local file.
 * They also cover saving with type names, a save blocked by a lock and completed later, and Reset
 * and Upgrade.
 */
using System;
using System.Configuration;
using System.Linq;
using SQLite;
using Xunit;
using 用户设置存储;

public class 提供程序测试
{
	[Fact]
	public void 用户设置读自数据库无行或类型不符用默认值应用设置走本地文件()
	{
		var 仓库 = 测试环境.打开仓库();
		// 次数 is stored with type System.String, which does not match the int property, so its
		// default 7 is read; the 应用名称 row is ignored because that setting is application-scoped.
		仓库.批量保存(new[] { 测试环境.行("店铺名称", "一号店"), 测试环境.行("次数", "9"), 测试环境.行("应用名称", "库里的") });

		var 设置 = new 测试设置();

		Assert.Equal("一号店", 设置.店铺名称);
		Assert.Equal(7, 设置.次数);
		Assert.Equal("", 设置.维护人手机号);
		Assert.Equal("应用默认", 设置.应用名称);
	}

	[Fact]
	public void 保存写入改动的用户设置及类型名()
	{
		var 仓库 = 测试环境.打开仓库();
		var 设置 = new 测试设置();
		设置.次数 = 8;
		设置.Save();

		var 行 = 仓库.读取("次数");
		Assert.Equal(new[] { "System.Int32", "8" }, new[] { 行.设置类型, 行.设置值 });
		Assert.Equal(8, new 测试设置().次数);
	}

	[Fact]
	public void 数据库被锁时保存不抛出且下次保存补写()
	{
		var 路径 = 测试环境.新路径();
		var 仓库 = 测试环境.打开仓库(路径);
		var 设置 = new 测试设置();
		设置.店铺名称 = "锁时改的";
		using (var 占用 = new SQLiteConnection(路径))
		{
			// While the exclusive lock is held, Save must not throw, and nothing is written.
			占用.Execute("BEGIN EXCLUSIVE");
			设置.Save();
		}
		Assert.Null(仓库.读取("店铺名称"));

		// 改动已交给提供程序：下次保存时它不再是脏值，只能靠提供程序留下的待重试值。
		设置.PropertyValues["店铺名称"].IsDirty = false;
		设置.Save();
		Assert.Equal("锁时改的", 仓库.读取("店铺名称").设置值);
	}

	[Fact]
	public void 重置删除读过和登记过的用户设置()
	{
		var 仓库 = 测试环境.打开仓库();
		仓库.批量保存(new[] { 测试环境.行("店铺名称", "一号店"), 测试环境.行("维护人手机号", "138"), 测试环境.行("别的", "留着") });
		var 设置 = new 测试设置();
		// Registration makes 维护人手机号 known to Reset as well, so both registered names are deleted
		// and the unrelated 别的 row stays.
		数据库用户设置提供程序.注册用户设置属性(设置.Properties);

		设置.Reset();

		Assert.Equal(new[] { "别的" }, 仓库.读取全部().Select(x => x.设置名称));
		Assert.Equal("默认店", new 测试设置().店铺名称);
	}

	[Fact]
	public void 升级只把应用设置交给本地文件提供程序()
	{
		var 仓库 = 测试环境.打开仓库();
		仓库.批量保存(new[] { 测试环境.行("店铺名称", "一号店") });
		var 设置 = new 测试设置();

		设置.Upgrade();

		Assert.Equal("一号店", 仓库.读取("店铺名称").设置值);
		Assert.Null(设置.提供程序.GetPreviousVersion(设置.Context, 设置.Properties["店铺名称"]));
		// Mono 的 LocalFileSettingsProvider 没有旧版本可给：这里只见到交出去不出错。
		设置.提供程序.GetPreviousVersion(设置.Context, 设置.Properties["应用名称"]);
	}
}
