/*
 * Holds a SQLite connection opened from a path, with a shared static instance and lock.
 */
using SQLite;

namespace 数据库
{
	public sealed class SQLiteHelper
	{
		public static readonly object 数据库同步锁 = new object();
		public static SQLiteHelper 主;
		public readonly SQLiteConnection cnn;

		public SQLiteHelper(string 数据库路径)
		{
			cnn = new SQLiteConnection(数据库路径);
		}
	}
}
