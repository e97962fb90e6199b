/*
 * Shared test helpers. They provide fresh temporary database paths, a repository wired like the
 * example program, setting rows, and temporary config files laid out as userSettings sections.
 * 记录日志 captures diagnostic events as phase/event strings and can be made to throw. 测试设置 mirrors
 * the example settings and adds an accessor that exposes the provider.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using 数据库;
using 用户设置存储;

internal static class 测试环境
{
	public static string 新路径()
	{
		// A GUID in N format gives every call its own file, so tests never share a database.
		return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
	}

	/// <summary>像程序一样接好：SQLiteHelper.主、无参仓库、初始化、存储上下文。</summary>
	public static SQLite用户设置仓库 打开仓库(string 路径 = null)
	{
		// Replaces the static SQLiteHelper.主, so the most recently opened repository's database
		// becomes the shared one.
		SQLiteHelper.主 = new SQLiteHelper(路径 ?? 新路径());
		var 仓库 = new SQLite用户设置仓库();
		仓库.初始化();
		用户设置存储上下文.配置(仓库);
		return 仓库;
	}

	public static 用户设置记录 行(string 名称, string 值, string 类型 = "System.String")
	{
		return new 用户设置记录 { 设置名称 = 名称, 设置类型 = 类型, 设置值 = 值 };
	}

	public static string 写配置(params string[] 名称与值)
	{
		var 路径 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
		var 设置 = new List<string>();
		// Arguments are name, value pairs and the count must be even, since index i + 1 is read.
		for (var i = 0; i < 名称与值.Length; i += 2)
		{
			设置.Add("<setting name=\"" + 名称与值[i] + "\" serializeAs=\"String\"><value>" + 名称与值[i + 1] + "</value></setting>");
		}
		// The section element is named 测试设置, matching the settings class the migration tests pass
		// in.
		File.WriteAllText(路径, "<configuration><userSettings><测试设置>" + string.Concat(设置) + "</测试设置></userSettings></configuration>");
		return 路径;
	}
}

internal sealed class 记录日志 : I用户设置诊断日志
{
	public readonly List<string> 条目 = new List<string>();
	public bool 抛出;

	public void 记录(string 阶段, string 事件名称, string 字段)
	{
		条目.Add(阶段 + "/" + 事件名称);
		// The entry is added before throwing, so tests can still check events when the log is set
		// to fail.
		if (抛出) throw new InvalidOperationException("日志坏了");
	}

	public void 记录异常(string 阶段, string 事件名称, Exception 异常, string 字段)
	{
		记录(阶段, 事件名称, 字段);
	}
}

internal sealed class 测试设置 : ApplicationSettingsBase
{
	[UserScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("默认店")]
	public string 店铺名称
	{
		get { return (string)this["店铺名称"]; }
		set { this["店铺名称"] = value; }
	}

	[UserScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("7")]
	public int 次数
	{
		get { return (int)this["次数"]; }
		set { this["次数"] = value; }
	}

	[UserScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("")]
	public string 维护人手机号
	{
		get { return (string)this["维护人手机号"]; }
		set { this["维护人手机号"] = value; }
	}

	[ApplicationScopedSetting, SettingsProvider(typeof(数据库用户设置提供程序)), DefaultSettingValue("应用默认")]
	public string 应用名称
	{
		get { return (string)this["应用名称"]; }
	}

	public IApplicationSettingsProvider 提供程序
	{
		// Reads the provider from 店铺名称 and casts it to IApplicationSettingsProvider so tests can
		// call GetPreviousVersion.
		get { return (IApplicationSettingsProvider)Properties["店铺名称"].Provider; }
	}
}
