/*
 * Loads an assembly stored as a manifest resource of the running assembly and answers resource
 * lookups from it. The static constructor hooks AssemblyResolve and ResourceResolve, then asks for
 * the name "<assembly name>&". Only asm_resolve can satisfy that request, by reading the resource
 * of that name through gzip_arr. The loaded assembly is kept in my_asm, which asm_load returns for
 * any resource it contains.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace QueueServer
{
	internal class EmbeddedAssemblyLoader
	{
		/// <summary>
		/// The handlers must be attached before Assembly.Load, because that load succeeds only
		/// through asm_resolve.
		/// </summary>
		static EmbeddedAssemblyLoader()
		{
			AppDomain.CurrentDomain.ResourceResolve += asm_load;
			AppDomain.CurrentDomain.AssemblyResolve += asm_resolve;

			Assembly assembly = Assembly.GetExecutingAssembly();
			string res = resource_name(assembly);
			my_asm = Assembly.Load(res);
		}

		/// <summary>
		/// Calling it runs the static constructor, which does all the setup.
		/// </summary>
		internal static void registration() { }

		private static System.Reflection.Assembly asm_resolve(object sender, ResolveEventArgs e)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			string res = resource_name(assembly);
			if(e.Name == res) {
				Stream stream = assembly.GetManifestResourceStream(res);
				byte[] arr = stream.gzip_arr(97);
				return System.Reflection.Assembly.Load(arr);
			}

			return null; // Return null if asm not found.
		}

		/// <summary>
		/// Keeps the simple name before the first comma and appends '&amp;': "QueueServer,
		/// Version=..." becomes "QueueServer&amp;".
		/// </summary>
		private static string resource_name(Assembly assembly)
		{
			string name = assembly.FullName;
			int sep = name.IndexOf(',');
			if(sep >= 0) {
				name = name.Substring(0, sep);
			}

			return name + '&';
		}

		/// <summary>
		/// Returns my_asm when any of its resource names contains the requested name; returning
		/// null lets the lookup fail.
		/// </summary>
		private static System.Reflection.Assembly asm_load(object sender, ResolveEventArgs e)
		{
			if(my_asm == null) {
				return my_asm; } // Fine. No resource assembly

			var resourceNamesList = my_asm.GetManifestResourceNames();
			foreach(var resourceName in resourceNamesList) {
				if(resourceName.Contains(e.Name)) {
					return my_asm; }
			}

			return null;
		}

		static readonly Assembly my_asm;
	}
}
