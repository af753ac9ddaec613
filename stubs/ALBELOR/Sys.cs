// Stand-in for the ALBELOR.Sys library (program one) and the ACL.Sys library (program two), which can't be
// had here: only the members that the programs call. The compile constant ACL chooses the namespace.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

#if ACL
namespace ACL.Sys
#else
namespace ALBELOR.Sys
#endif
{
	/// <summary>
	/// Arguments given as name=value, or as a bare name for a flag.
	/// </summary>
	public class AppArguments
	{
		readonly Dictionary<string, string> Values = new Dictionary<string, string>();

		public AppArguments(string[] args)
		{
			foreach (var arg in args)
			{
				var at = arg.IndexOf('=');
				if (at < 0)
					Values[arg] = "";
				else
					Values[arg.Substring(0, at)] = arg.Substring(at + 1);
			}
		}

		public string this[string name] => Values.TryGetValue(name, out var value) ? value : null;

		public bool Exists(string name)
		{
			return Values.ContainsKey(name);
		}
	}

	/// <summary>
	/// A JSON settings file, at the path that the environment variable gives where it is set.
	/// </summary>
	public static class EtcHandler<T> where T : class, new()
	{
		static readonly StringEnumConverter EnumNames = new StringEnumConverter();

#if ACL
		public static T LoadOrCreate(string name, string path, T value)
		{
#else
		public static T LoadOrCreate(string name, string path)
		{
			T value = null;
#endif
			path = Environment.GetEnvironmentVariable(name) ?? path;
			if (File.Exists(path))
				return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), EnumNames);
			value ??= new T();
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented, EnumNames));
			return value;
		}
	}
}
