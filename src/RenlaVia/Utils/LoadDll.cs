/*
 * Unpacks resources embedded in the calling assembly. Managed DLLs are loaded from memory and
 * served through an AssemblyResolve handler. Native DLLs marked _x64 or _x86 are written to
 * DllFolder when they match the process bitness. JLApi and JLAW3Api preload their libraries from
 * DllFolder, so FromResources has to run before either class is touched. LoadedDlls links the
 * loading loop and the resolve handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;

namespace RenlaVia.Utils
{
	/// <summary>
	/// 程序集加载类
	/// </summary>
	internal static class LoadDll
	{
		/// <summary>
		/// Managed assemblies loaded from resource bytes, keyed by full name; AssemblyResolve
		/// answers only from here.
		/// </summary>
		private static Dictionary<string, Assembly> LoadedDlls = new Dictionary<string, Assembly>();

		/// <summary>
		/// Used as a set of calling assemblies already processed; the values stored are always
		/// null.
		/// </summary>
		private static Dictionary<string, object> Assemblies = new Dictionary<string, object>();

		/// <summary>
		/// The program's own folder, where the native DLLs are extracted and loaded from
		/// </summary>
		internal static readonly string DllFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Assembly.GetExecutingAssembly().GetName().Name);

		/// <summary>
		/// AssemblyName normalizes the requested name to match the FullName keys. An unknown name
		/// returns null, and the runtime's usual load failure follows. A malformed name throws, is
		/// shown to the user and also returns null.
		/// </summary>
		private static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
		{
			try
			{
				string key = new AssemblyName(args.Name).FullName;
				LoadedDlls.TryGetValue(key, out Assembly asm);
				return asm;
			}
			catch (Exception e)
			{
				MessageBox.Show("加载程序集错误：" + e.Message);
				return null;
			}
		}

		internal static void FromResources(string pattern = "*.dll")
		{
			// Frame 1 is the caller of FromResources, so resources come from the caller's
			// assembly, not this one. A second call from that assembly returns at once.
			Assembly assembly = new StackTrace(0).GetFrame(1).GetMethod().Module.Assembly;
			if (Assemblies.ContainsKey(assembly.FullName))
			{
				return;
			}
			Assemblies.Add(assembly.FullName, null);
			AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
			string[] resourceNames = assembly.GetManifestResourceNames();
			// Dots are escaped first, then * becomes .* and _ matches any single character. So
			// "*_x64.dll" turns into ^.*.x64\.dll$, matched case-insensitively.
			Regex re = new Regex("^" + pattern.Replace(".", "\\.").Replace("*", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
			foreach (string resourceName in resourceNames)
			{
				if (!re.IsMatch(resourceName))
				{
					continue;
				}
				try
				{
					using Stream stream = assembly.GetManifestResourceStream(resourceName);
					byte[] buffer = new byte[stream.Length];
					stream.Read(buffer, 0, (int)stream.Length);
					// A native resource for the other bitness is read but not written out.
					if (resourceName.Contains("_x64.dll"))
					{
						if (Environment.Is64BitProcess)
						{
							ExtractResourceDll(ExtractDllName(resourceName), buffer);
						}
					}
					else if (resourceName.Contains("_x86.dll"))
					{
						if (!Environment.Is64BitProcess)
						{
							ExtractResourceDll(ExtractDllName(resourceName), buffer);
						}
					}
					else
					{
						// Any other match is loaded as a managed assembly; for a duplicate full
						// name, the first one loaded is kept.
						Assembly asm = Assembly.Load(buffer);
						if (!LoadedDlls.ContainsKey(asm.FullName))
						{
							LoadedDlls[asm.FullName] = asm;
						}
					}
				}
				catch (Exception e)
				{
					// A failure on one resource is reported and the loop goes on to the next.
					MessageBox.Show(string.Format("加载{0}失败, 错误: {1}", resourceName, e.Message));
				}
			}
		}

		private static string ExtractResourceDll(string dllName, byte[] content)
		{
			Directory.CreateDirectory(DllFolder);
			string filename = Path.Combine(DllFolder, dllName);
			// FileMode.Create overwrites an existing file, so every run replaces the DLL with the
			// embedded copy.
			using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
			{
				stream.Write(content, 0, content.Length);
			}
			return filename;
		}

		private static string ExtractDllName(string resourceName)
		{
			string[] splits = resourceName.Split('.');
			if (splits.Length <= 2)
			{
				return resourceName;
			}
			// "Res.jl_firmware_upgrade_x64.dll" splits into three parts and gives
			// "jl_firmware_upgrade.dll". A name with two or fewer parts, such as "a.dll", comes
			// back unchanged.
			return splits[splits.Length - 2].Replace("_x64", "").Replace("_x86", "") + ".dll";
		}
	}
}
