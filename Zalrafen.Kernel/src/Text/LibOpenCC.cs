/*
 * Wraps the native OpenCC library through P/Invoke. The static Initialize must run first: it scans
 * a data folder for .json configuration files and records each file's base name with its "name"
 * value, and the constructor throws until this has happened. Each instance opens a native
 * converter from one of those files. Convert sends UTF-8 bytes to it, copies the NUL-terminated
 * result back and frees the native buffer. Dispose or the finalizer closes the handle, and one
 * static lock serialises opening and converting across all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalrafen.Text
{
	internal class LibOpenCC : IDisposable
	{
		const int BUFFER_SIZE = 4096;
		const string CONFIG_EXT = ".json";
		static string DATAFOLDER;
		static Dictionary<string, string> CONFIGURATIONS;

		const string OPENCC_DLL = "opencc.dll";

		[DllImport(OPENCC_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr opencc_open_w(byte[] configFileName);

		[DllImport(OPENCC_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int opencc_close(IntPtr opencc);

		[DllImport(OPENCC_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern int opencc_convert_utf8_to_buffer(IntPtr opencc, [MarshalAs(UnmanagedType.LPUTF8Str)] string input, int length, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] buffer);

		[DllImport(OPENCC_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr opencc_convert_utf8(IntPtr opencc, byte[] input, UIntPtr length);

		[DllImport(OPENCC_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern void opencc_convert_utf8_free(IntPtr str);

		[DllImport(OPENCC_DLL, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.LPStr)]
		static extern string opencc_error_orig();

		[DllImport(OPENCC_DLL, CallingConvention = CallingConvention.Cdecl)]
		static extern IntPtr opencc_error();

		/// <summary>
		/// Reads the library's last error text as an ANSI string, or returns null when no error
		/// pointer is set.
		/// </summary>
		static string GetError()
		{
			var error = opencc_error();
			if (error == IntPtr.Zero) return null;
			return Marshal.PtrToStringAnsi(error);
		}

		/// <summary>
		/// Returns a fresh array copy of the table, or null until Initialize has run.
		/// </summary>
		public static KeyValuePair<string, string>[] Configuration => CONFIGURATIONS?.ToArray();

		/// <summary>
		/// Looks for an "opencc" subfolder next to the assembly file.
		/// </summary>
		public static void Initialize()
		{
			var libPath = Path.GetDirectoryName(typeof(LibOpenCC).Assembly.Location);
			Initialize(Path.Combine(libPath, "opencc"));
		}

		/// <summary>
		/// Only the first call does any work, because later calls see a non-null table and ignore
		/// their folder argument.
		/// </summary>
		public static void Initialize(string dataFolder)
		{
			lock (typeof(LibOpenCC))
			{
				if (CONFIGURATIONS == null)
				{
					DATAFOLDER = Path.GetFullPath(dataFolder);
					CONFIGURATIONS = new Dictionary<string, string>();

					var serializer = JsonSerializer.CreateDefault();
					foreach (string configPath in Directory.GetFiles(DATAFOLDER, "*" + CONFIG_EXT))
					{
						using (var reader = new StreamReader(configPath))
						using (var jsonReader = new JsonTextReader(reader))
						{
							var configJson = serializer.Deserialize(jsonReader) as JObject;
							var name = configJson.Value<string>("name");
							// The key is the file name without extension, so "t2s.json" becomes
							// "t2s". A file without a "name" property stores null.
							CONFIGURATIONS.Add(Path.GetFileNameWithoutExtension(configPath), name);
						}
					}
				}
			}
		}

		/// <summary>
		/// Static, so conversions on different instances also run one at a time.
		/// </summary>
		static object LOCK = new object();
		IntPtr opencc;
		byte[] buffer;

		public LibOpenCC(string configFileName)
		{
			if (CONFIGURATIONS == null) throw new InvalidOperationException("OpenCC not initialized");
			if (configFileName == null) throw new ArgumentNullException(nameof(configFileName));

			lock (LOCK)
			{
				// The extension is replaced by .json and the result is joined to the data folder,
				// so "t2s" becomes "<DATAFOLDER>\t2s.json". The path is encoded as UTF-16 with an
				// explicit NUL because the native open takes a wide-character path.
				opencc = opencc_open_w(Encoding.Unicode.GetBytes(Path.Combine(DATAFOLDER, Path.ChangeExtension(configFileName, CONFIG_EXT)) + "\0"));
				if (opencc.ToInt64() <= 0) throw new Exception("Failed to initialize OpenCC with configuration: " + GetError());
				buffer = new byte[BUFFER_SIZE];
			}
		}

		public string Convert(string input)
		{
			lock (LOCK)
			{
				// After Dispose the handle is zero, so the input comes back unchanged.
				if (opencc.ToInt64() <= 0) return input;
				var inputBytes = Encoding.UTF8.GetBytes(input);
				// The length is passed in UTF-8 bytes, not in characters.
				var result = opencc_convert_utf8(opencc, inputBytes, (UIntPtr)inputBytes.Length);
				if (result == IntPtr.Zero) throw new Exception("OpenCC conversion failed: " + GetError());
				try
				{
					// The result is a C string, so its length is found by scanning for the
					// terminating zero byte.
					int length = 0;
					while (Marshal.ReadByte(result, length) != 0) length++;
					var outputBytes = new byte[length];
					Marshal.Copy(result, outputBytes, 0, length);
					return Encoding.UTF8.GetString(outputBytes);
				}
				finally
				{
					// Runs even if decoding throws, so the native buffer is always handed back to
					// the library.
					opencc_convert_utf8_free(result);
				}
			}
		}

		~LibOpenCC()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer path and the Dispose path behave the same. Zeroing the handle makes a
		/// second call do nothing.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (opencc.ToInt64() > 0) opencc_close(opencc);
			opencc = IntPtr.Zero;
		}
	}
}
