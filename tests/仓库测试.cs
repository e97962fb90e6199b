/*
 * Tests SQLite用户设置仓库 against fresh temporary database files opened through 测试环境.打开仓库. They cover
 * batch save, insert-if-missing, read and delete, rejection of invalid rows, migration records,
 * merging an older per-user schema, transaction commit and rollback, and retries on a locked
 * database.
 */
using System;
using System.Linq;
using SQLite;
using Xunit;
using 用户设置存储;

public class 仓库测试
{
	[Fact]
	public void 初始化建表后批量保存可读回()
	{
		var 仓库 = 测试环境.打开仓库();
		仓库.批量保存(new[] { 测试环境.行("店铺名称", "一号店") });
		Assert.Equal("一号店", 仓库.读取("店铺名称").设置值);
		Assert.Equal("System.String", 仓库.读取("店铺名称").设置类型);
	}

	[Fact]
	public void 初始化把旧的按用户表合并为每名一行()
	{
		var 路径 = 测试环境.新路径();
		using (var 旧库 = new SQLiteConnection(路径))
		{
			// Builds the older schema with a UserId column in both tables, so 初始化 must collapse
			// rows from two users into one row per name.
			旧库.Execute("CREATE TABLE UserSettings (UserId TEXT, SettingName TEXT, SettingType TEXT, SettingValue TEXT, UpdatedUtc TEXT, WriteVersion TEXT)");
			旧库.Execute("CREATE TABLE UserSettingsMigration (UserId TEXT, MigrationName TEXT, MigrationVersion TEXT, Status TEXT, SourceHash TEXT, ImportedCount INTEGER, SkippedCount INTEGER, ErrorMessage TEXT, CompletedUtc TEXT)");
			// Both users have setting A, and 乙's row has the later UpdatedUtc and the value 新,
			// which the assertion below expects to survive the merge.
			旧库.Execute("INSERT INTO UserSettings VALUES ('乙', 'A', 'System.String', '新', '2024-02-01', '1'), ('甲', 'A', 'System.String', '旧', '2024-01-01', '1')");
			// For migration M, 甲's earlier row is 已完成 and 乙's later row is 待重试; the test expects
			// the completed one to be kept, so migration rows are not merged latest-wins.
			旧库.Execute("INSERT INTO UserSettingsMigration VALUES ('甲', 'M', '1', '已完成', NULL, 2, 0, NULL, '2024-01-01'), ('乙', 'M', '1', '待重试', NULL, 0, 0, '错', '2024-02-01')");
		}

		var 仓库 = 测试环境.打开仓库(路径);

		Assert.Equal("新", 仓库.读取全部().Single().设置值);
		Assert.Equal("已完成", 仓库.读取迁移记录("M").状态);
		using (var 库 = new SQLiteConnection(路径))
		{
			Assert.DoesNotContain(库.GetTableInfo("UserSettings"), x => x.Name == "UserId");
			Assert.DoesNotContain(库.GetTableInfo("UserSettingsMigration"), x => x.Name == "UserId");
		}
	}

	[Fact]
	public void 设置行的保存读取与删除()
	{
		var 仓库 = 测试环境.打开仓库();
		仓库.批量保存(new[] { 测试环境.行("乙", "1"), 测试环境.行("甲", "1") });
		仓库.批量保存(new[] { 测试环境.行("乙", "2") });
		// 仅保存不存在 leaves the existing 乙 at 2 and adds only 丙; the second 批量保存 had already
		// overwritten 乙 from 1 to 2.
		仓库.仅保存不存在(new[] { 测试环境.行("乙", "3"), 测试环境.行("丙", "3") });

		Assert.Equal("2", 仓库.读取("乙").设置值);
		Assert.Null(仓库.读取("未知"));
		// 读取全部 is expected to return names in ordinal order.
		Assert.Equal(new[] { "丙", "乙", "甲" }.OrderBy(x => x, StringComparer.Ordinal), 仓库.读取全部().Select(x => x.设置名称));

		仓库.删除(new[] { "乙" });
		Assert.Null(仓库.读取("乙"));
	}

	[Fact]
	public void 无效设置项抛出且整批不写()
	{
		var 仓库 = 测试环境.打开仓库();
		// An empty name, an empty type and a null row each make the whole batch throw, so the
		// valid 好 row in the same batch is never written either.
		foreach (var 坏项 in new[] { 测试环境.行("", "1"), 测试环境.行("名", "1", ""), null })
		{
			Assert.Throws<ArgumentException>(() => 仓库.批量保存(new[] { 测试环境.行("好", "1"), 坏项 }));
			Assert.Throws<ArgumentException>(() => 仓库.仅保存不存在(new[] { 测试环境.行("好", "1"), 坏项 }));
		}
		Assert.Empty(仓库.读取全部());
	}

	[Fact]
	public void 迁移记录往返且缺项抛出()
	{
		var 仓库 = 测试环境.打开仓库();
		仓库.保存迁移记录(new 设置迁移记录 { 迁移名称 = "M", 迁移版本 = "1", 状态 = "已完成", 源摘要 = "AB", 导入数量 = 3, 跳过数量 = 1, 错误信息 = "x", 完成时间Utc = "t" });
		var 记录 = 仓库.读取迁移记录("M");
		Assert.Equal(new object[] { "1", "已完成", "AB", 3, 1, "x", "t" },
			new object[] { 记录.迁移版本, 记录.状态, 记录.源摘要, 记录.导入数量, 记录.跳过数量, 记录.错误信息, 记录.完成时间Utc });

		// A missing name, version or status each throw ArgumentException, and none of these
		// records is stored.
		Assert.Throws<ArgumentException>(() => 仓库.保存迁移记录(new 设置迁移记录 { 迁移版本 = "1", 状态 = "已完成" }));
		Assert.Throws<ArgumentException>(() => 仓库.保存迁移记录(new 设置迁移记录 { 迁移名称 = "N", 状态 = "已完成" }));
		Assert.Throws<ArgumentException>(() => 仓库.保存迁移记录(new 设置迁移记录 { 迁移名称 = "N", 迁移版本 = "1" }));
		Assert.Null(仓库.读取迁移记录("N"));
	}

	[Fact]
	public void 事务成功全留失败全无()
	{
		var 仓库 = 测试环境.打开仓库();
		仓库.在事务中(() =>
		{
			仓库.批量保存(new[] { 测试环境.行("甲", "1") });
			仓库.批量保存(new[] { 测试环境.行("乙", "1") });
		});
		// The exception thrown inside the action surfaces unchanged, and the row 丙 written before
		// it is rolled back.
		var 异常 = Assert.Throws<InvalidOperationException>(() => 仓库.在事务中(() =>
		{
			仓库.批量保存(new[] { 测试环境.行("丙", "1") });
			throw new InvalidOperationException("中断");
		}));

		Assert.Equal("中断", 异常.Message);
		Assert.Equal(new[] { "乙", "甲" }.OrderBy(x => x, StringComparer.Ordinal), 仓库.读取全部().Select(x => x.设置名称));
	}

	[Fact]
	public void 数据库被锁时写入重试三次后抛出()
	{
		var 路径 = 测试环境.新路径();
		var 仓库 = 测试环境.打开仓库(路径);
		var 日志 = new 记录日志();
		用户设置诊断.配置(日志);
		try
		{
			using (var 占用 = new SQLiteConnection(路径))
			{
				// Another connection holds an exclusive lock, so every write attempt by the
				// repository fails with Busy or Locked.
				占用.Execute("BEGIN EXCLUSIVE");
				var 异常 = Assert.Throws<SQLiteException>(() => 仓库.批量保存(new[] { 测试环境.行("甲", "1") }));
				Assert.True(异常.Result == SQLite3.Result.Busy || 异常.Result == SQLite3.Result.Locked);
			}
		}
		finally
		{
			// Restoring the default log in finally keeps the recording log from leaking into other
			// tests.
			用户设置诊断.恢复默认日志();
		}
		// Two retry events followed by one rollback event are expected, and nothing is written.
		Assert.Equal(new[] { "仓储事务/锁冲突重试", "仓储事务/锁冲突重试", "仓储事务/失败回滚" }, 日志.条目);
		Assert.Null(仓库.读取("甲"));
	}
}
