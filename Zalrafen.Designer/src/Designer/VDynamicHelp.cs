/*
 * Drives a help bar from static state: the first non-null bar assigned is kept, and its default
 * image and visibility are applied at that point. Lookup fills the two text lines, the video flag
 * and the image from the current help attribute. Because no code here sets lookedUp back to false,
 * that lookup runs only once while the bar is visible. Thought entries are fetched through LCItem,
 * which loads an external assembly named in the registry and calls its public static methods by
 * reflection. When any step of that fails, the entry falls back to the raw id and sub-item text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Script;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer.DH;

namespace Zalrafen.Designer
{
	#region [rgn] VDynamicHelp
	static class VDynamicHelp
	{
		#region [rgn] Fields

		private static LCBar lcBar;
		private static VDynamicHelpAttribute current;

		private static bool lcVisible = true;
		/// <summary>
		/// Set by the first visible Lookup call; nothing in this class resets it.
		/// </summary>
		private static bool lookedUp = false;
		private static Image defaultImage;
		/// <summary>
		/// Only assigned in Lookup, where it falls back to defaultImage.
		/// </summary>
		private static Image image;
		private static string line1;
		private static string line2;
		private static bool movieAvailable;
		private static Form learningCenter;

		#endregion [rgn] Fields

		#region [rgn] Properties

		public static LCBar LCBar
		{
			get { return lcBar; }
			// Ignores null and any later assignment once a bar is held, so the first bar wins.
			set
			{
				if (lcBar != null || value == null) return;
				lcBar = value;
				defaultImage = lcBar.GetDefaultImage();
				SetupLCBarVisibility();
			}
		}


		public static VDynamicHelpAttribute Current
		{
			get { return current; }
		}


		public static bool LCVisible
		{
			get { return lcVisible; }
			// Only a real change reapplies visibility; Toggle uses this setter.
			set
			{
				if (value != lcVisible)
				{
					lcVisible = value;
					SetupLCBarVisibility();
				}
			}
		}

		#endregion [rgn] Properties

		#region [rgn] Methods

		// [rgn] Public Methods

		public static void SetCurrent(VDynamicHelpAttribute current, Image image)
		{
			VDynamicHelp.current = null;
		}

		public static void F1Pressed(Form parent)
		{
		}

		private static void learningCenter_Disposed(object sender, EventArgs e)
		{
			learningCenter = null;
		}

		/// <summary>
		/// A user close hides the form so it can be shown again; other close reasons are not
		/// cancelled.
		/// </summary>
		private static void learningCenter_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				learningCenter.Hide();
			}
		}

		public static void SetHelpObject(object obj)
		{
		}

		public static void Toggle()
		{
			LCVisible = !LCVisible;
		}

		// [rgn] Private Methods

		private static void SetupLCBarVisibility()
		{
			// Does nothing until a bar is assigned; the LCBar setter calls this again at that
			// point.
			if(lcBar != null)
			{
				lcBar.Visible = lcVisible;
				SetupLCBar();
			}
		}

		private static void SetupLCBar()
		{
			// SetHelp runs only when the bar is visible and Lookup reports data.
			if (lcVisible && lcBar != null && Lookup()) 
				lcBar.SetHelp(image, line1, line2, movieAvailable);
		}

		/// <summary>
		/// Returns false without work while hidden and not yet looked up; otherwise it returns
		/// true, filling the fields only on the first such call.
		/// </summary>
		private static bool Lookup()
		{
			if (lcVisible && !lookedUp)
			{
				lookedUp = true;

				// GET STRINGS
				if (current != null)
				{
					// Thought entries are looked up externally; on failure line1 shows the Guid
					// text and line2 the raw sub-item.
					if (current.IsThought)
					{
						LCItem lc;
						if (LCItem.TryGet(current.ThoughtID, current.SubItem, out lc))
						{
							line1 = lc.FULLNAME;
							// Missing text becomes an empty string, but FULLNAME may stay null.
							line2 = lc.TEXT ?? "";
							movieAvailable = lc.HASVIDEO;
						}
						else
						{
							line1 = current.ThoughtID.ToString();
							line2 = current.SubItem;
							movieAvailable = false;
						}
					}
					else
					{
						line1 = current.Line1;
						line2 = current.Line2;
						movieAvailable = false;
					}
				}
				else
				{
					line1 = null;
					line2 = null;
					movieAvailable = false;
				}

				// NO IMAGE?
				if (image == null)
					image = defaultImage;
			}
			return lookedUp;
		}

		#endregion [rgn] Methods

		#region [rgn] Learning Center Interface

		private sealed class LCItem
		{
			public string NAME;
			public string FULLNAME;
			public string TEXT;
			public bool HASVIDEO;

			private static MethodInfo miGetLCItem;
			private static MethodInfo miGetLCControl;
			private static MethodInfo miNavigate;
			/// <summary>
			/// Reads the assembly path from the registry, loads the assembly and binds three
			/// methods by name. Any failure, such as a missing key or type, is swallowed and leaves
			/// the later MethodInfo fields null.
			/// </summary>
			static LCItem()
			{
				try
				{
					// GET PATH FROM REGISTRY
					string file = (string)Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Zalrafen Technology\\Zalrafen 2008").GetValue("LearningCenterPath");

					// LOAD LEARNING CENTER ASSEMBLY
					Assembly ass = Assembly.LoadFile(file);
					Type t = ass.GetType("Zalrafen.LearningCenter.Data");

					miGetLCItem = t.GetMethod("GetLCItem", BindingFlags.Static | BindingFlags.Public);
					miGetLCControl = t.GetMethod("GetLCControl", BindingFlags.Static | BindingFlags.Public);
					miNavigate = t.GetMethod("Navigate", BindingFlags.Static | BindingFlags.Public);
				}
				catch
				{
				}
			}

			/// <summary>
			/// Any exception, including an unbound method, is shown in a message box, preferring
			/// the inner exception that reflection wraps; the method then returns false.
			/// </summary>
			public static bool Navigate(Control lcControl, Guid id, string what)
			{
				try
				{
					return (bool)miNavigate.Invoke(null, new object[] { lcControl, id, what });
				}
				catch (Exception ex)
				{
					MessageBox.Show(
						ex.InnerException == null ? 
							ex.Message :
							ex.InnerException.Message);
				}
				return false;
			}

			public static Control GetLCControl()
			{
				try
				{
					return (Control)miGetLCControl.Invoke(null, null);
				}
				catch (Exception ex)
				{
					MessageBox.Show(
						ex.InnerException == null ? 
							ex.Message :
							ex.InnerException.Message);
				}
				return null;
			}

			/// <summary>
			/// Returns false when the method is unbound, when the result is not a string-to-object
			/// dictionary, or on an exception, which is logged to the console.
			/// </summary>
			public static bool TryGet(Guid id, string subItem, out LCItem lc)
			{
				lc = null;
				if (miGetLCItem == null) return false;

				try
				{
					// GET LEARNING CENTER ITEM
					IDictionary<string, object> py = miGetLCItem.Invoke(null, new object[] { id, subItem }) as IDictionary<string, object>;
					if (py == null) return false;

					// FILL ITEM
					lc = new LCItem();
					// Keys carry an @ prefix; a missing key yields null for strings and false for
					// the flag.
					lc.NAME = Get<string>(py, "@NAME");
					lc.FULLNAME = Get<string>(py, "@FULLNAME");
					lc.TEXT = Get<string>(py, "@TEXT");
					lc.HASVIDEO = Get<bool>(py, "@HASVIDEO");
					return true;
				}
				catch (Exception ex)
				{
					Console.WriteLine("Learning Center Lookup failed! {0}", ex.Message);
					return false;
				}
			}

			/// <summary>
			/// A value of the wrong type throws InvalidCastException from the cast, which TryGet
			/// catches.
			/// </summary>
			private static T Get<T> (IDictionary<string, object> dict, string key)
			{
				object obj;
				if (dict.TryGetValue(key, out obj)) 
					return (T)obj;
				return default(T);
			}
		}

		#endregion [rgn] Learning Center Interface
	}
	#endregion [rgn] VDynamicHelp
}
