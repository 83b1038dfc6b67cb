/*
 * Loads images and icons embedded as manifest resources in assemblies and caches them in one
 * static table keyed by the assembly's full name and the resource name. Each resource is decoded
 * once, and the same instance is returned on later calls. A missing resource yields null and is
 * not cached, so each call retries it.
 */
namespace Zalrafen.Kernel.IO
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Reflection;

	public sealed class ResourceHelper
	{		
		private ResourceHelper()
		{ }

		private static string GetKey(Type type, string name)
		{
			// The key is the assembly full name, a comma and a space, then the resource name; both
			// overloads build the same form.
			return type.Assembly.FullName + ", " + name;
		}

		private static string GetKey(Assembly assembly, string name)
		{
			return assembly.FullName + ", " + name;
		}

		/// <summary>
		/// GetImage and GetIcon share this table. An Icon cached under a key is not an Image, so
		/// GetImage for that key loads it again and replaces the entry.
		/// </summary>
		private static Hashtable images = new Hashtable();

		public static Image GetImage(Type type, [Localizable(false)]string name)
		{
			string key = GetKey(type, name);

			Image image = images[key] as Image;
			if (image == null)
			{
				System.IO.Stream strm = type.Assembly.GetManifestResourceStream(name);
				if (strm != null)
				{
					// GDI+ needs the source stream kept open for the image's lifetime, so the
					// stream is not disposed here.
					image = Image.FromStream(strm);
					images[key] = image;
				}
			}
			return image;
		}

		public static Image GetImage(string assemblyName, string name)
		{
            // Assembly.Load throws when the assembly cannot be found.
            Assembly assembly = Assembly.Load(assemblyName);

			return GetImage(assembly, name);
		}

		public static Image GetImage(Assembly assembly, string name)
		{
			string key = GetKey(assembly, name);

			Image image = images[key] as Image;
			if (image == null)
			{
				System.IO.Stream strm = assembly.GetManifestResourceStream(name);
				if (strm != null)
				{
					image = Image.FromStream(strm);
					images[key] = image;
				}
			}
			return image;
		}

		public static Icon GetIcon(Type type, string name)
		{
			string key = GetKey(type, name);

			Icon icon = images[key] as Icon;
			if (icon == null)
			{
				System.IO.Stream strm = type.Assembly.GetManifestResourceStream(name);
				if (strm != null)
				{
					icon = new Icon(strm);
					images[key] = icon;
				}
			}
			return icon;
		}

	}
}
