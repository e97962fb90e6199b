/*
 * Forwards repository diagnostics to an optional logger set by 配置. With none set, or after 恢复默认日志,
 * each call does nothing.
 */
using System;

namespace 用户设置存储
{
	/// <summary>
	/// 用户设置存储层的无侵入诊断入口。生产代码不直接依赖日志组件。
	/// </summary>
	public static class 用户设置诊断
	{
		private static readonly object 同步锁 = new object();
		private static I用户设置诊断日志 当前日志;

		public static void 配置(I用户设置诊断日志 日志)
		{
			if (日志 == null) throw new ArgumentNullException("日志");
			lock (同步锁)
			{
				当前日志 = 日志;
			}
		}

		public static void 恢复默认日志()
		{
			lock (同步锁)
			{
				当前日志 = null;
			}
		}

		public static void 记录(string 阶段, string 事件名称, string 字段)
		{
			// The logger is copied under the lock but called outside it, and anything it throws is
			// swallowed, so logging never fails a database operation.
			try
			{
				I用户设置诊断日志 日志;
				lock (同步锁)
				{
					日志 = 当前日志;
				}
				if (日志 != null) 日志.记录(阶段, 事件名称, 字段);
			}
			catch
			{
			}
		}

		public static void 记录异常(string 阶段, string 事件名称, Exception 异常, string 字段)
		{
			try
			{
				I用户设置诊断日志 日志;
				lock (同步锁)
				{
					日志 = 当前日志;
				}
				if (日志 != null) 日志.记录异常(阶段, 事件名称, 异常, 字段);
			}
			catch
			{
			}
		}
	}
}
