/*
 * Implements a settings provider that splits properties by UserScopedSettingAttribute. User-scoped
 * values are read from and written to the repository returned by 用户设置存储上下文.当前仓库, and every other
 * property is delegated to a wrapped LocalFileSettingsProvider. A read prefers an in-memory
 * pending copy over the repository. It falls back to the property default when nothing is stored
 * or the stored text cannot be converted. A save whose SQLite write reports Busy or Locked keeps
 * the records in that pending map, so the next read returns them and the next save writes them
 * again. Reset deletes every user setting name the provider has registered, read or still holds as
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using SQLite;

namespace 用户设置存储
{
    public sealed class 数据库用户设置提供程序 : SettingsProvider, IApplicationSettingsProvider
    {
        /// <summary>
        /// Returned as ApplicationName and stamped as 写入版本 on every record this provider saves.
        /// </summary>
        private const string 产品标识 = "shouqian-kuaibao";
        /// <summary>
        /// Names of user-scoped properties seen by this instance in GetPropertyValues, so that
        /// Reset can delete them.
        /// </summary>
        private readonly HashSet<string> 已知用户设置 = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Static, so it is shared by all instances and filled by 注册用户设置属性 before any read happens.
        /// </summary>
        private static readonly HashSet<string> 全局已知用户设置 = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards 待重试用户设置. SetPropertyValues and Reset hold it for their whole run, and because
        /// Monitor locks are reentrant the helpers' nested locks on the same object do not block.
        /// </summary>
        private readonly object 待重试同步锁 = new object();
        /// <summary>
        /// Records whose save hit a SQLite lock conflict, keyed by setting name. They are read
        /// ahead of the repository and merged into the next save.
        /// </summary>
        private readonly Dictionary<string, 用户设置记录> 待重试用户设置 = new Dictionary<string, 用户设置记录>(StringComparer.Ordinal);
        private readonly 设置序列化器 序列化器 = new 设置序列化器();
        private readonly LocalFileSettingsProvider 应用设置提供程序 = new LocalFileSettingsProvider();

        public override string ApplicationName
        {
            get { return 产品标识; }
            // The setter ignores assignments, so the application name cannot change.
            set { }
        }

        public override string Name
        {
            get { return "数据库用户设置提供程序"; }
        }

        public override string Description
        {
            get { return "将用户设置保存到收钱快报 SQLite 数据库"; }
        }

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            用户设置诊断.记录("Provider", "初始化开始", "名称=" + (name ?? "空"));
            try
            {
                // A null or empty name falls back to Name, and a null config becomes an empty
                // collection. Both rules are repeated for the inner provider.
                base.Initialize(string.IsNullOrEmpty(name) ? Name : name, config ?? new System.Collections.Specialized.NameValueCollection());
                应用设置提供程序.Initialize("LocalFileSettingsProvider", config ?? new System.Collections.Specialized.NameValueCollection());
                用户设置诊断.记录("Provider", "初始化完成", null);
            }
            catch (Exception 异常)
            {
                用户设置诊断.记录异常("Provider", "初始化失败", 异常, null);
                throw;
            }
        }

        /// <summary>
        /// Lets callers register user-scoped names up front so Reset can delete them even if this
        /// instance never read them. Non-user properties are ignored, and registering a name twice
        /// has no effect.
        /// </summary>
        public static void 注册用户设置属性(SettingsPropertyCollection 属性集合)
        {
            if (属性集合 == null)
            {
                throw new ArgumentNullException("属性集合");
            }

            foreach (SettingsProperty 属性 in 属性集合)
            {
                if (是用户设置(属性))
                {
                    全局已知用户设置.Add(属性.Name);
                }
            }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            const string 阶段 = "Provider读取";
            用户设置诊断.记录(阶段, "开始", "属性数量=" + collection.Count.ToString());
            SettingsPropertyValueCollection 返回值 = new SettingsPropertyValueCollection();
            I用户设置仓库 仓库;
            try
            {
                // The repository is resolved once per call. If that fails, the error is logged and
                // rethrown and no values are returned.
                仓库 = 用户设置存储上下文.当前仓库;
            }
            catch (Exception 异常)
            {
                用户设置诊断.记录异常(阶段, "上下文不可用", 异常, "属性数量=" + collection.Count.ToString());
                throw;
            }
            SettingsPropertyCollection 应用属性 = new SettingsPropertyCollection();
            int 数据库命中 = 0;
            int 默认数量 = 0;
            // A copy is taken under the lock, so later changes to the pending map do not affect
            // this loop.
            Dictionary<string, 用户设置记录> 待重试设置 = 读取待重试用户设置();
            foreach (SettingsProperty 属性 in collection)
            {
                if (!是用户设置(属性))
                {
                    应用属性.Add(属性);
                }
            }

            // All non-user values come from a single call to the inner provider, so they appear in
            // the result before any user-scoped value.
            foreach (SettingsPropertyValue 值 in 应用设置提供程序.GetPropertyValues(context, 应用属性))
            {
                返回值.Add(值);
            }

            foreach (SettingsProperty 属性 in collection)
            {
                if (!是用户设置(属性))
                {
                    continue;
                }

                已知用户设置.Add(属性.Name);

                SettingsPropertyValue 属性值 = new SettingsPropertyValue(属性);
                用户设置记录 存储记录;
                // A pending record wins over the database because its own write failed. If saving
                // "A" hit Busy, this returns the pending "A" rather than the older stored row.
                if (!待重试设置.TryGetValue(属性.Name, out 存储记录))
                {
                    存储记录 = 仓库.读取(属性.Name);
                }
                if (存储记录 == null)
                {
                    默认数量++;
                    属性值.PropertyValue = 读取默认值(属性);
                }
                else
                {
                    数据库命中++;
                    try
                    {
                        // An empty stored type is accepted. A different full type name is handled
                        // like a conversion failure, so a row stored as System.Int32 for a
                        // property now typed System.String yields the default.
                        if (!string.IsNullOrEmpty(存储记录.设置类型) && !string.Equals(存储记录.设置类型, 属性.PropertyType.FullName, StringComparison.Ordinal))
                        {
                            throw new 设置序列化异常("设置类型与当前属性定义不匹配", null);
                        }
                        属性值.PropertyValue = 序列化器.反序列化(属性, 存储记录.设置值);
                    }
                    catch (设置序列化异常 异常) {
                        Trace.WriteLine("用户设置读取失败：名称=" + 属性.Name + " 类型=" + 属性.PropertyType.FullName + " 原因=" + 异常.Message);
                        用户设置诊断.记录异常(阶段, "单项转换失败使用默认值", 异常, "属性=" + 属性.Name + ";类型=" + 属性.PropertyType.FullName);
                        属性值.PropertyValue = 读取默认值(属性);
                    }
                }

                返回值.Add(属性值);
            }
            用户设置诊断.记录(阶段, "完成", "返回=" + 返回值.Count.ToString() + ";数据库命中=" + 数据库命中.ToString() + ";默认值=" + 默认数量.ToString());

            return 返回值;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // The whole save runs under the lock, so two concurrent saves cannot interleave
            // merging and clearing the pending map.
            lock (待重试同步锁)
            {
                保存设置(context, collection);
            }
        }

        private void 保存设置(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            用户设置诊断.记录("Provider保存", "开始", "属性数量=" + collection.Count.ToString());
            // The save starts from the pending copy, so earlier failed writes are retried
            // alongside this call's values. A current value replaces a pending one with the same
            // name.
            Dictionary<string, 用户设置记录> 数据库设置 = 读取待重试用户设置();
            try
            {
                SettingsPropertyValueCollection 应用设置 = new SettingsPropertyValueCollection();
                foreach (SettingsPropertyValue 值 in collection)
                {
                    SettingsProperty 属性 = 值.Property;
                    if (!是用户设置(属性))
                    {
                        // Only writable, dirty values are persisted. Read-only or unchanged values
                        // are skipped in both scopes.
                        if (!属性.IsReadOnly && 值.IsDirty)
                        {
                            应用设置.Add(值);
                        }

                        continue;
                    }

                    if (!属性.IsReadOnly && 值.IsDirty)
                    {
                        数据库设置[属性.Name] = new 用户设置记录
                        {
                            设置名称 = 属性.Name,
                            设置类型 = 属性.PropertyType.FullName,
                            设置值 = 序列化器.序列化(属性, 值.PropertyValue),
                            写入版本 = 产品标识
                        };
                    }
                }

                if (数据库设置.Count > 0)
                {
                    // Pending entries are removed only after the batch save returns, and only for
                    // the names just written.
                    用户设置存储上下文.当前仓库.批量保存(数据库设置.Values);
                    清除已保存的待重试用户设置(数据库设置.Keys);
                }

                // Application-scoped values are saved after the database write. When that write
                // throws, this step is not reached in the same call.
                if (应用设置.Count > 0)
                {
                    应用设置提供程序.SetPropertyValues(context, 应用设置);
                }
                用户设置诊断.记录("Provider保存", "完成", "数据库=" + 数据库设置.Count.ToString() + ";应用设置=" + 应用设置.Count.ToString());
            }
            catch (SQLiteException 异常)
            {
                // Only Busy and Locked are absorbed. Every other SQLite error is logged and
                // rethrown.
                if (!是SQLite锁冲突(异常))
                {
                    用户设置诊断.记录异常("Provider保存", "失败", 异常, "属性数量=" + collection.Count.ToString());
                    throw;
                }

                // Stores both the merged earlier pending records and this call's records, so
                // nothing already pending is lost.
                保存待重试用户设置(数据库设置.Values);
                用户设置诊断.记录异常("Provider保存", "锁冲突已捕获", 异常, "属性数量=" + collection.Count.ToString() + ";处理=保留内存值等待后续保存");
            }
            catch (Exception 异常)
            {
                用户设置诊断.记录异常("Provider保存", "失败", 异常, "属性数量=" + collection.Count.ToString());
                throw;
            }
        }

        /// <summary>
        /// Deletes the union of registered, read and pending names. The repository is called only
        /// when that union is non-empty, and the pending map and inner provider are reset either
        /// way.
        /// </summary>
        public void Reset(SettingsContext context)
        {
            lock (待重试同步锁)
            {
                HashSet<string> 需要删除的设置 = new HashSet<string>(全局已知用户设置, StringComparer.Ordinal);
                需要删除的设置.UnionWith(已知用户设置);
                需要删除的设置.UnionWith(待重试用户设置.Keys);
                if (需要删除的设置.Count > 0)
                {
                    用户设置存储上下文.当前仓库.删除(需要删除的设置);
                }
                待重试用户设置.Clear();
                应用设置提供程序.Reset(context);
            }
        }

        /// <summary>
        /// Only non-user properties are upgraded, through the inner provider. Nothing is done for
        /// user-scoped ones.
        /// </summary>
        public void Upgrade(SettingsContext context, SettingsPropertyCollection properties)
        {
            SettingsPropertyCollection 应用设置 = 筛选应用设置(properties);
            if (应用设置.Count > 0)
            {
                应用设置提供程序.Upgrade(context, 应用设置);
            }
        }

        public SettingsPropertyValue GetPreviousVersion(SettingsContext context, SettingsProperty property)
        {
            if (!是用户设置(property))
            {
                return 应用设置提供程序.GetPreviousVersion(context, property);
            }

            // User-scoped properties have no previous version here.
            return null;
        }

        private static SettingsPropertyCollection 筛选应用设置(SettingsPropertyCollection properties)
        {
            SettingsPropertyCollection 返回值 = new SettingsPropertyCollection();
            if (properties == null)
            {
                return 返回值;
            }

            foreach (SettingsProperty 属性 in properties)
            {
                if (!是用户设置(属性))
                {
                    返回值.Add(属性);
                }
            }

            return 返回值;
        }

        private static bool 是用户设置(SettingsProperty 属性)
        {
            return 属性.Attributes[typeof(UserScopedSettingAttribute)] != null;
        }

        private static bool 是SQLite锁冲突(SQLiteException 异常)
        {
            // Busy and Locked are the only results treated as temporary conflicts.
            return 异常.Result == SQLite3.Result.Busy || 异常.Result == SQLite3.Result.Locked;
        }

        private Dictionary<string, 用户设置记录> 读取待重试用户设置()
        {
            lock (待重试同步锁)
            {
                return new Dictionary<string, 用户设置记录>(待重试用户设置, StringComparer.Ordinal);
            }
        }

        private void 保存待重试用户设置(IEnumerable<用户设置记录> 设置集合)
        {
            lock (待重试同步锁)
            {
                foreach (用户设置记录 记录 in 设置集合)
                {
                    // A later record for the same name replaces the earlier one.
                    待重试用户设置[记录.设置名称] = 记录;
                }
            }
        }

        private void 清除已保存的待重试用户设置(IEnumerable<string> 设置名称集合)
        {
            lock (待重试同步锁)
            {
                foreach (string 设置名称 in 设置名称集合)
                {
                    待重试用户设置.Remove(设置名称);
                }
            }
        }

        /// <summary>
        /// Resolves a default in order: null stays null, and a value already of the property type
        /// is returned as is. A string goes through the serializer. Anything else goes through
        /// Convert.ChangeType with the invariant culture, so an int default of 5 on a long property
        /// becomes 5L.
        /// </summary>
        private object 读取默认值(SettingsProperty 属性)
        {
            if (属性.DefaultValue == null)
            {
                return null;
            }

            if (属性.PropertyType.IsInstanceOfType(属性.DefaultValue))
            {
                return 属性.DefaultValue;
            }

            string 文本 = 属性.DefaultValue as string;
            if (文本 != null)
            {
                return 序列化器.反序列化(属性, 文本);
            }

            return Convert.ChangeType(属性.DefaultValue, 属性.PropertyType, CultureInfo.InvariantCulture);
        }
    }
}
