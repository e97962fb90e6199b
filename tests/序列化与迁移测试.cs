/*
 * Tests 设置序列化器 and 旧用户设置迁移器. The serializer cases round-trip values in String, Xml and Binary
 * modes and check that bad input raises 设置序列化异常 naming the setting. The migration cases use
 * temporary config files from 测试环境.写配置. They check which file is chosen, what is imported or
 * skipped, that a completed migration is not repeated, that existing rows block migration, and how
 * failures become 待重试 records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;
using 用户设置存储;

public class 序列化与迁移测试
{
	private static SettingsProperty 属性(string 名称, Type 类型, SettingsSerializeAs 方式)
	{
		return new SettingsProperty(名称) { PropertyType = 类型, SerializeAs = 方式 };
	}

	[Fact]
	public void 序列化器按三种方式往返()
	{
		var 序列化器 = new 设置序列化器();
		var 时间 = 属性("时间", typeof(DateTime), SettingsSerializeAs.String);
		var 值 = new DateTime(2024, 5, 6, 7, 8, 9);
		Assert.Equal(值, 序列化器.反序列化(时间, 序列化器.序列化(时间, 值)));

		var 列表 = 属性("列表", typeof(StringCollection), SettingsSerializeAs.Xml);
		var 集合 = new StringCollection { "甲", "乙" };
		Assert.Equal(集合.Cast<string>(), ((StringCollection)序列化器.反序列化(列表, 序列化器.序列化(列表, 集合))).Cast<string>());

		var 二进制 = 属性("二进制", typeof(List<int>), SettingsSerializeAs.Binary);
		Assert.Equal(new List<int> { 1, 2 }, 序列化器.反序列化(二进制, 序列化器.序列化(二进制, new List<int> { 1, 2 })));
		// Bytes produced for a StringCollection are fed to a List<int> property, and deserialising
		// them must fail with 设置序列化异常.
		var 别的类型 = 序列化器.序列化(属性("别的", typeof(StringCollection), SettingsSerializeAs.Binary), 集合);
		Assert.Throws<设置序列化异常>(() => 序列化器.反序列化(二进制, 别的类型));
	}

	[Fact]
	public void 不能转换的文本抛出带设置名的异常()
	{
		var 异常 = Assert.Throws<设置序列化异常>(() => new 设置序列化器().反序列化(属性("次数", typeof(int), SettingsSerializeAs.String), "很多"));
		Assert.Contains("次数", 异常.Message);
	}

	[Fact]
	public void 迁移选识别最多的文件并只做一次()
	{
		var 仓库 = 测试环境.打开仓库();
		var 设置 = new 测试设置();
		var 少 = 测试环境.写配置("店铺名称", "旧店");
		// This file has more names matching 测试设置 properties; 次数 holds text that cannot convert to
		// int, and 未知 matches no property.
		var 多 = 测试环境.写配置("店铺名称", "一号店", "维护人手机号", "138", "次数", "很多", "未知", "x");

		var 记录 = new 旧用户设置迁移器().执行(仓库, 设置.Properties, new[] { 少, 多, "不存在.config" });

		// The fuller file is chosen: 店铺名称 and 维护人手机号 are imported (2), and 次数 is the single
		// skipped entry, named in 错误信息.
		Assert.Equal(new object[] { "已完成", 2, 1 }, new object[] { 记录.状态, 记录.导入数量, 记录.跳过数量 });
		Assert.Contains("次数", 记录.错误信息);
		Assert.Equal(64, 记录.源摘要.Length);
		Assert.Equal(new[] { "店铺名称", "维护人手机号" }, 仓库.读取全部().Select(x => x.设置名称).OrderBy(x => x, StringComparer.Ordinal));
		Assert.Equal("一号店", 仓库.读取("店铺名称").设置值);
		Assert.Equal("已完成", 仓库.读取迁移记录(旧用户设置迁移器.默认迁移名称).状态);

		仓库.删除(new[] { "店铺名称" });
		// A rerun after deleting a migrated row keeps the first completion time and does not
		// reimport the row.
		var 再次 = new 旧用户设置迁移器().执行(仓库, 设置.Properties, new[] { 多 });
		Assert.Equal(记录.完成时间Utc, 再次.完成时间Utc);
		Assert.Null(仓库.读取("店铺名称"));
	}

	[Fact]
	public void 数据库已有设置时不迁移()
	{
		var 仓库 = 测试环境.打开仓库();
		仓库.批量保存(new[] { 测试环境.行("店铺名称", "现有") });

		// An existing row, even for another setting, makes 执行 return null and import nothing.
		Assert.Null(new 旧用户设置迁移器().执行(仓库, new 测试设置().Properties, new[] { 测试环境.写配置("维护人手机号", "138") }));
		Assert.Null(仓库.读取("维护人手机号"));
	}

	[Fact]
	public void 尝试执行把失败记为待重试且不覆盖已完成()
	{
		var 路径 = 测试环境.新路径();
		var 仓库 = 测试环境.打开仓库(路径);
		var 属性集合 = new 测试设置().Properties;
		// The lazy sequence throws IOException only when enumerated, so the failure happens while
		// the migrator reads its candidates.
		var 读不到 = new[] { "x" }.Select<string, string>(x => { throw new IOException("读不到"); });

		var 失败 = new 旧用户设置迁移器().尝试执行(仓库, 属性集合, 读不到);
		Assert.Equal("待重试", 失败.状态);
		Assert.Equal("待重试", 仓库.读取迁移记录(旧用户设置迁移器.默认迁移名称).状态);

		// 另一进程在本次迁移读取候选时完成了迁移（WAL 下读事务不挡别的连接提交）。
		数据库.SQLiteHelper.主.cnn.ExecuteScalar<string>("PRAGMA journal_mode=WAL");
		var 别处完成 = new[] { "x" }.Select<string, string>(x =>
		{
			new SQLite用户设置仓库(new SQLiteConnection(路径)).保存迁移记录(new 设置迁移记录 { 迁移名称 = 旧用户设置迁移器.默认迁移名称, 迁移版本 = "1", 状态 = "已完成" });
			throw new IOException("读不到");
		});
		// The attempt still reports 待重试, but the stored record stays 已完成, so a failure must not
		// overwrite a completion written by another connection.
		Assert.Equal("待重试", new 旧用户设置迁移器().尝试执行(仓库, 属性集合, 别处完成).状态);
		Assert.Equal("已完成", 仓库.读取迁移记录(旧用户设置迁移器.默认迁移名称).状态);
	}

	[Fact]
	public void 维护人手机号单独迁移且不覆盖已有行()
	{
		var 仓库 = 测试环境.打开仓库();
		var 属性集合 = new 测试设置().Properties;
		// An unrelated row already exists, yet this migration still runs and imports only 维护人手机号.
		仓库.批量保存(new[] { 测试环境.行("次数", "1", "System.Int32") });
		var 文件 = 测试环境.写配置("店铺名称", "一号店", "维护人手机号", "138");

		var 记录 = new 旧用户设置迁移器().尝试迁移维护人手机号(仓库, 属性集合, new[] { 文件 });

		Assert.Equal(1, 记录.导入数量);
		Assert.Equal("138", 仓库.读取("维护人手机号").设置值);
		Assert.Null(仓库.读取("店铺名称"));
		Assert.Equal("已完成", 仓库.读取迁移记录(旧用户设置迁移器.维护人迁移名称).状态);

		var 另一库 = 测试环境.打开仓库();
		另一库.批量保存(new[] { 测试环境.行("维护人手机号", "139") });
		// An existing 维护人手机号 row is kept and the import count is 0.
		Assert.Equal(0, new 旧用户设置迁移器().尝试迁移维护人手机号(另一库, 属性集合, new[] { 文件 }).导入数量);
		Assert.Equal("139", 另一库.读取("维护人手机号").设置值);

		// With no 维护人手机号 property in the collection, the method returns null.
		var 无此属性 = new SettingsPropertyCollection();
		无此属性.Add(属性集合["店铺名称"]);
		Assert.Null(new 旧用户设置迁移器().尝试迁移维护人手机号(仓库, 无此属性, new[] { 文件 }));
	}
}
