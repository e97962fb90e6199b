using System;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;
using 用户设置存储;

public class 仓库测试
{
	[Fact]
	public void 初始化建表后批量保存可读回()
	{
		var 路径 = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
		using (var 连接 = new SQLiteConnection(路径))
		{
			var 仓库 = new SQLite用户设置仓库(连接);
			仓库.初始化();
			Assert.NotEmpty(连接.GetTableInfo("UserSettings"));
			Assert.NotEmpty(连接.GetTableInfo("UserSettingsMigration"));
			仓库.批量保存(new[] { new 用户设置记录 { 设置名称 = "店名", 设置类型 = "System.String", 设置值 = "一号店" } });
			Assert.Equal("一号店", 仓库.读取("店名").设置值);
		}
	}
}
