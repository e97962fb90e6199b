/*
 * Stores settings and migration records in two SQLite tables keyed by name. It uses the connection
 * given to the constructor, or otherwise the shared SQLiteHelper.主 connection. Every public member
 * takes the static lock from SQLiteHelper, so all instances, and any other holder of that lock,
 * run one at a time. 初始化 comes first: in one transaction it rebuilds older tables that still carry
 * a UserId column into one row per name, then creates any missing table. Writes check all input
 * first, then go through 在事务中, which joins a caller's open transaction or starts its own and
 * retries on lock conflicts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SQLite;
using 数据库;

namespace 用户设置存储
{
	/// <summary>
	/// Transfer object for one UserSettings row; 设置值 may be null, while writes require 设置名称 and
	/// 设置类型.
	/// </summary>
	public sealed class 用户设置记录
	{
		public string 设置名称 { get; set; }
		public string 设置类型 { get; set; }
		public string 设置值 { get; set; }
		public string 更新时间Utc { get; set; }
		public string 写入版本 { get; set; }
	}

	/// <summary>
	/// One UserSettingsMigration row; writes require 迁移名称, 迁移版本 and 状态, and the other fields may be
	/// null or zero.
	/// </summary>
	public sealed class 设置迁移记录
	{
		public string 迁移名称 { get; set; }
		public string 迁移版本 { get; set; }
		public string 状态 { get; set; }
		public string 源摘要 { get; set; }
		public int 导入数量 { get; set; }
		public int 跳过数量 { get; set; }
		public string 错误信息 { get; set; }
		public string 完成时间Utc { get; set; }
	}

	public sealed class SQLite用户设置仓库 : I用户设置仓库
	{
		/// <summary>
		/// Counts total attempts, not extra retries: at most three BeginTransaction calls, with
		/// pauses of 50 ms and then 100 ms between them.
		/// </summary>
		private const int 最大重试次数 = 3;
		private readonly SQLiteConnection 指定连接;

		private static object 同步锁
		{
			get { return SQLiteHelper.数据库同步锁; }
		}

		private SQLiteConnection 连接
		{
			// Evaluated on every access, so without a supplied connection each call uses whatever
			// SQLiteHelper.主.cnn holds at that moment.
			get { return 指定连接 ?? SQLiteHelper.主.cnn; }
		}

		public SQLite用户设置仓库()
		{
		}

		public SQLite用户设置仓库(SQLiteConnection 连接)
		{
			if (连接 == null) throw new ArgumentNullException("连接");
			指定连接 = 连接;
			// Only a supplied connection gets this timeout; the shared connection keeps its own
			// setting.
			指定连接.BusyTimeout = TimeSpan.FromSeconds(3);
		}

		public void 初始化()
		{
			lock (同步锁)
			{
				用户设置诊断.记录("仓储初始化", "开始", "数据库=" + 连接.DatabasePath);
				try
				{
					// The migrations run before creation, so CREATE IF NOT EXISTS only adds tables
					// that neither old layout produced, and a failure in any step rolls back all
					// three.
					在事务中(() =>
					{
						迁移旧用户设置表();
						迁移旧迁移记录表();
						创建机器级表();
					});
					用户设置诊断.记录("仓储初始化", "完成", "数据库=" + 连接.DatabasePath);
				}
				catch (Exception 异常)
				{
					用户设置诊断.记录异常("仓储初始化", "失败", 异常, "数据库=" + 连接.DatabasePath);
					throw;
				}
			}
		}

		private void 创建机器级表()
		{
			连接.Execute(
@"
CREATE TABLE IF NOT EXISTS UserSettings (
    SettingName TEXT NOT NULL,
    SettingType TEXT NOT NULL,
    SettingValue TEXT NULL,
    UpdatedUtc TEXT NOT NULL,
    WriteVersion TEXT NULL,
    PRIMARY KEY (SettingName)
);");

			连接.Execute(
@"
CREATE TABLE IF NOT EXISTS UserSettingsMigration (
    MigrationName TEXT NOT NULL,
    MigrationVersion TEXT NOT NULL,
    Status TEXT NOT NULL,
    SourceHash TEXT NULL,
    ImportedCount INTEGER NOT NULL DEFAULT 0,
    SkippedCount INTEGER NOT NULL DEFAULT 0,
    ErrorMessage TEXT NULL,
    CompletedUtc TEXT NULL,
    PRIMARY KEY (MigrationName)
);");
		}

		/// <summary>
		/// Returns at once when UserId is absent, so running initialization again changes nothing.
		/// </summary>
		private void 迁移旧用户设置表()
		{
			if (!表包含列("UserSettings", "UserId"))
			{
				return;
			}

			// Drops any leftover staging table so that the CREATE below cannot fail on an existing
			// name.
			连接.Execute("DROP TABLE IF EXISTS UserSettingsMachineMigration");
			连接.Execute(
@"
CREATE TABLE UserSettingsMachineMigration (
    SettingName TEXT NOT NULL,
    SettingType TEXT NOT NULL,
    SettingValue TEXT NULL,
    UpdatedUtc TEXT NOT NULL,
    WriteVersion TEXT NULL,
    PRIMARY KEY (SettingName)
);");
			// Several users' rows can share a SettingName, and INSERT OR REPLACE keeps the last
			// one inserted. Ordering by UpdatedUtc, then rowid, makes that the most recently
			// updated row: of two rows updated at T1 and a later T2, the T2 row survives. The
			// comparison is on text, which matches time order for the fixed-length UTC round-trip
			// format that 保存核心 writes.
			连接.Execute(
@"
INSERT OR REPLACE INTO UserSettingsMachineMigration
    (SettingName, SettingType, SettingValue, UpdatedUtc, WriteVersion)
SELECT SettingName, SettingType, SettingValue, UpdatedUtc, WriteVersion
FROM UserSettings
ORDER BY UpdatedUtc ASC, rowid ASC;");
			连接.Execute("DROP TABLE UserSettings");
			连接.Execute("ALTER TABLE UserSettingsMachineMigration RENAME TO UserSettings");
		}

		private void 迁移旧迁移记录表()
		{
			if (!表包含列("UserSettingsMigration", "UserId"))
			{
				return;
			}

			连接.Execute("DROP TABLE IF EXISTS UserSettingsMigrationMachineMigration");
			连接.Execute(
@"
CREATE TABLE UserSettingsMigrationMachineMigration (
    MigrationName TEXT NOT NULL,
    MigrationVersion TEXT NOT NULL,
    Status TEXT NOT NULL,
    SourceHash TEXT NULL,
    ImportedCount INTEGER NOT NULL DEFAULT 0,
    SkippedCount INTEGER NOT NULL DEFAULT 0,
    ErrorMessage TEXT NULL,
    CompletedUtc TEXT NULL,
    PRIMARY KEY (MigrationName)
);");
			// Puts rows whose Status is '已完成' last, then orders by CompletedUtc with null treated
			// as empty. For a name held by several rows, the completed record with the latest
			// CompletedUtc therefore replaces the others.
			连接.Execute(
@"
INSERT OR REPLACE INTO UserSettingsMigrationMachineMigration
    (MigrationName, MigrationVersion, Status, SourceHash, ImportedCount, SkippedCount, ErrorMessage, CompletedUtc)
SELECT MigrationName, MigrationVersion, Status, SourceHash, ImportedCount, SkippedCount, ErrorMessage, CompletedUtc
FROM UserSettingsMigration
ORDER BY CASE WHEN Status = '已完成' THEN 1 ELSE 0 END ASC, COALESCE(CompletedUtc, '') ASC, rowid ASC;");
			连接.Execute("DROP TABLE UserSettingsMigration");
			连接.Execute("ALTER TABLE UserSettingsMigrationMachineMigration RENAME TO UserSettingsMigration");
		}

		private bool 表包含列(string 表名, string 列名)
		{
			// Compares column names case-insensitively; a table that does not exist yields no
			// columns and so returns false.
			return 连接.GetTableInfo(表名).Any(x => string.Equals(x.Name, 列名, StringComparison.OrdinalIgnoreCase));
		}

		public 用户设置记录 读取(string 设置名称)
		{
			验证名称(设置名称);
			lock (同步锁)
			{
				var 行 = 连接.Query<用户设置行>(
						"SELECT SettingName, SettingType, SettingValue, UpdatedUtc, WriteVersion FROM UserSettings WHERE SettingName = ? LIMIT 1",
						设置名称).FirstOrDefault();
				// Yields null when no row matches instead of throwing.
				return 行 == null ? null : 转换(行);
			}
		}

		public IList<用户设置记录> 读取全部()
		{
			lock (同步锁)
			{
				return 连接.Query<用户设置行>(
						"SELECT SettingName, SettingType, SettingValue, UpdatedUtc, WriteVersion FROM UserSettings ORDER BY SettingName")
					.Select(转换).ToList();
			}
		}

		/// <summary>
		/// Checks every item before taking the lock, so a null item or an empty name or type throws
		/// before anything is written. Stored rows with the same name are overwritten whole.
		/// </summary>
		public void 批量保存(IEnumerable<用户设置记录> 设置集合)
		{
			if (设置集合 == null) throw new ArgumentNullException("设置集合");
			var 集合 = 设置集合.ToList();
			foreach (var 设置 in 集合)
			{
				验证设置(设置);
			}

			lock (同步锁)
			{
				if (连接.IsInTransaction)
				{
					保存核心(集合);
				}
				else
				{
					在事务中(() => 保存核心(集合));
				}
			}
		}

		/// <summary>
		/// Inserts only names not yet stored; an existing row keeps its value, type and UpdatedUtc.
		/// </summary>
		public void 仅保存不存在(IEnumerable<用户设置记录> 设置集合)
		{
			if (设置集合 == null) throw new ArgumentNullException("设置集合");
			var 集合 = 设置集合.ToList();
			foreach (var 设置 in 集合)
			{
				验证设置(设置);
			}

			lock (同步锁)
			{
				if (连接.IsInTransaction)
				{
					仅保存不存在核心(集合);
				}
				else
				{
					在事务中(() => 仅保存不存在核心(集合));
				}
			}
		}

		/// <summary>
		/// A name with no row matches nothing and is skipped without error; a duplicate name only
		/// deletes once.
		/// </summary>
		public void 删除(IEnumerable<string> 设置名称集合)
		{
			if (设置名称集合 == null) throw new ArgumentNullException("设置名称集合");
			var 名称集合 = 设置名称集合.ToList();
			foreach (var 名称 in 名称集合)
			{
				if (string.IsNullOrEmpty(名称))
				{
					throw new ArgumentException("设置名称不能为空", "设置名称集合");
				}
			}

			lock (同步锁)
			{
				if (连接.IsInTransaction)
				{
					删除核心(名称集合);
				}
				else
				{
					在事务中(() => 删除核心(名称集合));
				}
			}
		}

		public 设置迁移记录 读取迁移记录(string 迁移名称)
		{
			验证名称(迁移名称);
			lock (同步锁)
			{
				var 行 = 连接.Query<迁移行>(
						@"SELECT MigrationName, MigrationVersion, Status, SourceHash, ImportedCount, SkippedCount,
    ErrorMessage, CompletedUtc
    FROM UserSettingsMigration WHERE MigrationName = ? LIMIT 1",
						迁移名称).FirstOrDefault();
				return 行 == null ? null : 转换(行);
			}
		}

		public void 保存迁移记录(设置迁移记录 记录)
		{
			if (记录 == null) throw new ArgumentNullException("记录");
			验证设置迁移记录(记录);

			lock (同步锁)
			{
				if (连接.IsInTransaction)
				{
					保存迁移记录核心(记录);
				}
				else
				{
					在事务中(() => 保存迁移记录核心(记录));
				}
			}
		}

		/// <summary>
		/// When a transaction is already open, 操作 runs inline with no retry, and any conflict goes
		/// to the code that owns the outer transaction. The lock is reentrant, so public methods
		/// that already hold it can call in here.
		/// </summary>
		public void 在事务中(Action 操作)
		{
			if (操作 == null) throw new ArgumentNullException("操作");
			lock (同步锁)
			{
				if (连接.IsInTransaction)
				{
					操作();
					return;
				}

				Exception 最后异常 = null;
				for (var 尝试 = 0; 尝试 < 最大重试次数; 尝试++)
				{
					try
					{
						连接.BeginTransaction();
						操作();
						连接.Commit();
						return;
					}
					catch (SQLiteException 异常)
					{
						最后异常 = 异常;
						// Only Busy or Locked errors on a non-final attempt are retried: attempt 1
						// waits 50 ms, attempt 2 waits 100 ms, and a conflict on attempt 3 is
						// thrown.
						var 可重试 = 是锁冲突(异常) && 尝试 < 最大重试次数 - 1;
						用户设置诊断.记录异常("仓储事务", 可重试 ? "锁冲突重试" : "失败回滚", 异常,
							"尝试=" + (尝试 + 1) + ";最大=" + 最大重试次数 + ";数据库=" + 连接.DatabasePath);
						// Rolls back before any retry, so the next BeginTransaction starts with no
						// transaction open.
						连接.Rollback();
						if (!可重试)
						{
							throw;
						}
						Thread.Sleep((尝试 + 1) * 50);
					}
					catch (Exception 异常)
					{
						用户设置诊断.记录异常("仓储事务", "失败回滚", 异常,
							"尝试=" + (尝试 + 1) + ";最大=" + 最大重试次数 + ";数据库=" + 连接.DatabasePath);
						连接.Rollback();
						throw;
					}
				}

				if (最后异常 != null)
				{
					throw 最后异常;
				}
			}
		}

		private void 保存核心(IList<用户设置记录> 设置集合)
		{
			foreach (var 设置 in 设置集合)
			{
				// An empty timestamp becomes the current UTC time in round-trip "o" format; a
				// supplied value is stored unchanged.
				var 更新时间 = string.IsNullOrEmpty(设置.更新时间Utc)
					? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
					: 设置.更新时间Utc;
				连接.Execute(
					@"
INSERT OR REPLACE INTO UserSettings
    (SettingName, SettingType, SettingValue, UpdatedUtc, WriteVersion)
VALUES (?, ?, ?, ?, ?)",
					设置.设置名称,
					设置.设置类型,
					设置.设置值,
					更新时间,
					设置.写入版本);
			}
		}

		private void 仅保存不存在核心(IList<用户设置记录> 设置集合)
		{
			foreach (var 设置 in 设置集合)
			{
				var 更新时间 = string.IsNullOrEmpty(设置.更新时间Utc)
					? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
					: 设置.更新时间Utc;
				// The name is bound twice because it fills both the inserted column and the NOT
				// EXISTS check.
				连接.Execute(
					@"
INSERT INTO UserSettings
    (SettingName, SettingType, SettingValue, UpdatedUtc, WriteVersion)
SELECT ?, ?, ?, ?, ?
WHERE NOT EXISTS (SELECT 1 FROM UserSettings WHERE SettingName = ?)",
					设置.设置名称,
					设置.设置类型,
					设置.设置值,
					更新时间,
					设置.写入版本,
					设置.设置名称);
			}
		}

		private void 保存迁移记录核心(设置迁移记录 记录)
		{
			// Replaces any earlier record with the same MigrationName as a whole row.
			连接.Execute(
				@"
INSERT OR REPLACE INTO UserSettingsMigration
    (MigrationName, MigrationVersion, Status, SourceHash, ImportedCount, SkippedCount,
     ErrorMessage, CompletedUtc)
VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
				记录.迁移名称,
				记录.迁移版本,
				记录.状态,
				记录.源摘要,
				记录.导入数量,
				记录.跳过数量,
				记录.错误信息,
				记录.完成时间Utc);
		}

		private void 删除核心(IList<string> 名称集合)
		{
			foreach (var 名称 in 名称集合)
			{
				连接.Execute(
					"DELETE FROM UserSettings WHERE SettingName = ?",
					名称);
			}
		}

		private static bool 是锁冲突(SQLiteException 异常)
		{
			return 异常.Result == SQLite3.Result.Busy || 异常.Result == SQLite3.Result.Locked;
		}

		private static void 验证名称(string 名称)
		{
			if (string.IsNullOrEmpty(名称))
			{
				throw new ArgumentException("名称不能为空", "名称");
			}
		}

		private static void 验证设置(用户设置记录 设置)
		{
			if (设置 == null)
			{
				throw new ArgumentException("设置项不能为null", "设置集合");
			}
			if (string.IsNullOrEmpty(设置.设置名称))
			{
				throw new ArgumentException("设置名称不能为空", "设置集合");
			}
			if (string.IsNullOrEmpty(设置.设置类型))
			{
				throw new ArgumentException("设置类型不能为空", "设置集合");
			}
		}

		private static void 验证设置迁移记录(设置迁移记录 记录)
		{
			if (string.IsNullOrEmpty(记录.迁移名称))
			{
				throw new ArgumentException("迁移名称不能为空", "记录");
			}
			if (string.IsNullOrEmpty(记录.迁移版本))
			{
				throw new ArgumentException("迁移版本不能为空", "记录");
			}
			if (string.IsNullOrEmpty(记录.状态))
			{
				throw new ArgumentException("迁移状态不能为空", "记录");
			}
		}

		private static 用户设置记录 转换(用户设置行 行)
		{
			return new 用户设置记录
			{
				设置名称 = 行.SettingName,
				设置类型 = 行.SettingType,
				设置值 = 行.SettingValue,
				更新时间Utc = 行.UpdatedUtc,
				写入版本 = 行.WriteVersion
			};
		}

		private static 设置迁移记录 转换(迁移行 行)
		{
			return new 设置迁移记录
			{
				迁移名称 = 行.MigrationName,
				迁移版本 = 行.MigrationVersion,
				状态 = 行.Status,
				源摘要 = 行.SourceHash,
				导入数量 = 行.ImportedCount,
				跳过数量 = 行.SkippedCount,
				错误信息 = 行.ErrorMessage,
				完成时间Utc = 行.CompletedUtc
			};
		}

		private sealed class 用户设置行
		{
			public string SettingName { get; set; }
			public string SettingType { get; set; }
			public string SettingValue { get; set; }
			public string UpdatedUtc { get; set; }
			public string WriteVersion { get; set; }
		}

		private sealed class 迁移行
		{
			public string MigrationName { get; set; }
			public string MigrationVersion { get; set; }
			public string Status { get; set; }
			public string SourceHash { get; set; }
			public int ImportedCount { get; set; }
			public int SkippedCount { get; set; }
			public string ErrorMessage { get; set; }
			public string CompletedUtc { get; set; }
		}
	}
}
