/*
 * Runs a console demo of database-backed user settings. It sends diagnostics to the console,
 * points SQLiteHelper.主 at the database path from the first argument, initialises a SQLite用户设置仓库
 * and registers it as the storage context, in the same order the test helper uses. It then builds
 * 示例设置, registers its properties with the provider, and runs both migrations against any further
 * arguments, which are treated as old config files. Finally it prints each setting, increments
 * 启动次数, saves, and prints every stored row.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using 数据库;
using 用户设置存储;

namespace 用户设置示例
{
	internal static class 程序
	{
		private static int Main(string[] 参数)
		{
			// With no arguments there is no database path, so it prints usage and exits with code
			// 1 before touching any storage.
			if (参数.Length == 0)
			{
				Console.WriteLine("用法: 用户设置示例.exe 数据库文件 [旧user.config ...]");
				return 1;
			}

			用户设置诊断.配置(new 控制台诊断日志());
			SQLiteHelper.主 = new SQLiteHelper(参数[0]);
			var 仓库 = new SQLite用户设置仓库();
			仓库.初始化();
			用户设置存储上下文.配置(仓库);

			var 设置 = new 示例设置();
			数据库用户设置提供程序.注册用户设置属性(设置.Properties);
			// Every argument after the database path is a candidate old config file; with a single
			// argument the list is empty.
			var 候选文件 = 参数.Skip(1).ToList();
			var 迁移器 = new 旧用户设置迁移器();
			// The general migration runs before the separate 维护人手机号 migration, and each result is
			// printed, including a note when no record comes back.
			打印迁移记录("旧用户设置", 迁移器.尝试执行(仓库, 设置.Properties, 候选文件));
			打印迁移记录("维护人手机号", 迁移器.尝试迁移维护人手机号(仓库, 设置.Properties, 候选文件));

			foreach (SettingsProperty 属性 in 设置.Properties)
			{
				// Reading through the indexer loads the value via the settings provider;
				// StringCollection values are joined with commas so their items print rather than
				// the collection's type name.
				var 值 = 设置[属性.Name];
				var 集合 = 值 as StringCollection;
				Console.WriteLine("设置 " + 属性.Name + " = " + (集合 == null ? 值 : string.Join(",", 集合.Cast<string>())));
			}

			// Incrementing marks 启动次数 dirty, so Save passes it to the provider and the rows
			// printed below show the new count.
			设置.启动次数++;
			设置.Save();
			foreach (var 行 in 仓库.读取全部())
			{
				Console.WriteLine("行 " + 行.设置名称 + " | " + 行.设置类型 + " | " + 行.设置值 + " | " + 行.更新时间Utc + " | " + 行.写入版本);
			}
			return 0;
		}

		private static void 打印迁移记录(string 名称, 设置迁移记录 记录)
		{
			Console.WriteLine(记录 == null
				? "迁移 " + 名称 + ": 没有返回记录"
				: "迁移 " + 名称 + ": 状态=" + 记录.状态 + " 导入数量=" + 记录.导入数量 + " 跳过数量=" + 记录.跳过数量 + " 错误信息=" + 记录.错误信息);
		}
	}

	/// <summary>
	/// Writes each diagnostic event as one console line; the exception variant appends the
	/// exception's type name and message.
	/// </summary>
	internal sealed class 控制台诊断日志 : I用户设置诊断日志
	{
		public void 记录(string 阶段, string 事件名称, string 字段)
		{
			Console.WriteLine("诊断 [" + 阶段 + "] " + 事件名称 + " " + 字段);
		}

		public void 记录异常(string 阶段, string 事件名称, Exception 异常, string 字段)
		{
			Console.WriteLine("诊断 [" + 阶段 + "] " + 事件名称 + " " + 字段 + " 异常=" + 异常.GetType().Name + ":" + 异常.Message);
		}
	}

	/// <summary>
	/// Demo settings type: four user-scoped properties and one get-only application-scoped
	/// property, all declaring the database provider.
	/// </summary>
	internal sealed class 示例设置 : ApplicationSettingsBase
	{
		[UserScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("未命名店铺")]
		public string 店铺名称
		{
			get { return (string)this["店铺名称"]; }
			set { this["店铺名称"] = value; }
		}

		[UserScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("0")]
		public int 启动次数
		{
			get { return (int)this["启动次数"]; }
			set { this["启动次数"] = value; }
		}

		/// <summary>
		/// Has no DefaultSettingValue and is serialised as XML rather than as a string.
		/// </summary>
		[UserScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), SettingsSerializeAs(SettingsSerializeAs.Xml)]
		public StringCollection 最近打开
		{
			get { return (StringCollection)this["最近打开"]; }
			set { this["最近打开"] = value; }
		}

		[UserScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("")]
		public string 维护人手机号
		{
			get { return (string)this["维护人手机号"]; }
			set { this["维护人手机号"] = value; }
		}

		[ApplicationScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("示例程序")]
		public string 程序名称
		{
			get { return (string)this["程序名称"]; }
		}
	}
}
