/*
 * Converts setting values to and from the text stored in SettingValue, choosing from the
 * property's SerializeAs. The choices are XML, Base64 of BinaryFormatter output, or an
 * invariant-culture TypeConverter string. Null values map to null text and back. Any failure
 * inside a conversion is wrapped in 设置序列化异常, naming the setting and its type. Binary reads go
 * through a binder that admits only the declared type and the types reachable from its
 * serializable fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace 用户设置存储
{
	public sealed class 设置序列化器
	{
		public string 序列化(SettingsProperty 属性, object 值)
		{
			验证属性(属性);
			if (值 == null)
			{
				return null;
			}

			try
			{
				// Every SerializeAs other than Xml and Binary, such as String or ProviderSpecific,
				// takes the TypeConverter path.
				switch (属性.SerializeAs)
				{
					case SettingsSerializeAs.Xml:
						return 序列化Xml(属性.PropertyType, 值);
					case SettingsSerializeAs.Binary:
						return 序列化Binary(值);
					default:
						return 序列化字符串(属性.PropertyType, 值);
				}
			}
			catch (Exception 异常)
			{
				throw 创建异常(属性, "序列化", 异常);
			}
		}

		public object 反序列化(SettingsProperty 属性, string 文本)
		{
			验证属性(属性);
			if (文本 == null)
			{
				return null;
			}

			try
			{
				switch (属性.SerializeAs)
				{
					case SettingsSerializeAs.Xml:
						return 反序列化Xml(属性.PropertyType, 文本);
					case SettingsSerializeAs.Binary:
						return 反序列化Binary(属性.PropertyType, 文本);
					default:
						return 反序列化字符串(属性.PropertyType, 文本);
				}
			}
			catch (设置序列化异常)
			{
				throw;
			}
			catch (Exception 异常)
			{
				throw 创建异常(属性, "反序列化", 异常);
			}
		}

		private static string 序列化字符串(Type 类型, object 值)
		{
			var 转换器 = TypeDescriptor.GetConverter(类型);
			if (!转换器.CanConvertTo(typeof(string)))
			{
				throw new InvalidOperationException("类型没有可用的字符串转换器");
			}

			// The invariant culture keeps stored text independent of the machine locale; a double
			// 1.5 is written as "1.5", never "1,5".
			return 转换器.ConvertToInvariantString(值);
		}

		private static object 反序列化字符串(Type 类型, string 文本)
		{
			var 转换器 = TypeDescriptor.GetConverter(类型);
			if (!转换器.CanConvertFrom(typeof(string)))
			{
				throw new InvalidOperationException("类型没有可用的字符串转换器");
			}
			return 转换器.ConvertFromInvariantString(文本);
		}

		private static string 序列化Xml(Type 类型, object 值)
		{
			var 序列化器 = new XmlSerializer(类型);
			using (var 输出 = new StringWriter(CultureInfo.InvariantCulture))
			{
				序列化器.Serialize(输出, 值);
				return 输出.ToString();
			}
		}

		private static object 反序列化Xml(Type 类型, string 文本)
		{
			var 序列化器 = new XmlSerializer(类型);
			using (var 输入 = new StringReader(文本))
			{
				return 序列化器.Deserialize(输入);
			}
		}

		private static string 序列化Binary(object 值)
		{
			using (var 内存流 = new MemoryStream())
			{
				new BinaryFormatter().Serialize(内存流, 值);
				// Base64 turns the binary payload into text that fits the TEXT column.
				return Convert.ToBase64String(内存流.ToArray());
			}
		}

		private static object 反序列化Binary(Type 类型, string 文本)
		{
			using (var 内存流 = new MemoryStream(Convert.FromBase64String(文本)))
			{
				// 存储的文本可在程序外修改：只还原声明类型及组成它的类型。
				return new BinaryFormatter { Binder = new 声明类型绑定器(类型) }.Deserialize(内存流);
			}
		}

		private static void 验证属性(SettingsProperty 属性)
		{
			if (属性 == null) throw new ArgumentNullException("属性");
			if (属性.PropertyType == null)
			{
				throw new ArgumentException("设置属性类型不能为空", "属性");
			}
		}

		private static 设置序列化异常 创建异常(SettingsProperty 属性, string 操作,
			Exception 内部异常)
		{
			return new 设置序列化异常("设置“" + 属性.Name + "”（" +
				属性.PropertyType.FullName + "）" + 操作 + "失败", 内部异常);
		}

		private sealed class 声明类型绑定器 : SerializationBinder
		{
			/// <summary>
			/// The types a payload may contain, filled once from the declared type in the
			/// constructor.
			/// </summary>
			private readonly HashSet<Type> 组成类型 = new HashSet<Type>();

			public 声明类型绑定器(Type 声明类型)
			{
				收集组成类型(声明类型);
			}

			public override Type BindToType(string assemblyName, string typeName)
			{
				// A collected type is matched by full name and assembly. Otherwise the type is
				// loaded by name and still has to pass 允许. 允许 rejects it unless it is a collected
				// type, an array of one, or a generic whose arguments all pass.
				var 类型 = 组成类型.FirstOrDefault(x => x.FullName == typeName && x.Assembly.FullName == assemblyName)
					?? Assembly.Load(assemblyName).GetType(typeName, true);
				if (!允许(类型))
				{
					throw new SerializationException("设置值含有声明类型以外的类型：" + 类型.FullName);
				}
				return 类型;
			}

			private bool 允许(Type 类型)
			{
				if (类型.IsArray)
				{
					return 允许(类型.GetElementType());
				}
				return 组成类型.Contains(类型) || (类型.IsGenericType && 类型.GetGenericArguments().All(允许));
			}

			private void 收集组成类型(Type 类型)
			{
				// object is never collected, so an object-typed field does not open the set to
				// every type. Add returning false stops recursion on types already seen, which
				// also ends cycles.
				if (类型 == null || 类型 == typeof(object) || !组成类型.Add(类型))
				{
					return;
				}
				if (类型.HasElementType)
				{
					收集组成类型(类型.GetElementType());
				}
				foreach (var 参数 in 类型.GetGenericArguments())
				{
					收集组成类型(参数);
				}
				收集组成类型(类型.BaseType);
				// Only instance fields declared on this type are read here, since inherited ones
				// are reached through the BaseType call above. Fields marked NonSerialized are
				// skipped because BinaryFormatter does not write them.
				foreach (var 字段 in 类型.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!字段.IsNotSerialized)
					{
						收集组成类型(字段.FieldType);
					}
				}
			}
		}
	}

	public sealed class 设置序列化异常 : Exception
	{
		public 设置序列化异常(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
