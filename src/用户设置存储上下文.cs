/*
 * Holds one process-wide repository that 配置 must set before 当前仓库 is read; reading it earlier
 * throws InvalidOperationException.
 */
using System;

namespace 用户设置存储
{
	public static class 用户设置存储上下文
	{
		private static readonly object 同步锁 = new object();
		private static I用户设置仓库 仓库;

		public static void 配置(I用户设置仓库 用户设置仓库)
		{
			if (用户设置仓库 == null) throw new ArgumentNullException("用户设置仓库");
			lock (同步锁)
			{
				仓库 = 用户设置仓库;
			}
		}

		public static I用户设置仓库 当前仓库
		{
			get
			{
				lock (同步锁)
				{
					if (仓库 == null)
					{
						throw new InvalidOperationException("用户设置存储上下文尚未配置");
					}
					return 仓库;
				}
			}
		}
	}
}
