using System;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Fonts
{
	using System.Windows.Media;
	
	public class VResGdiFont : VResource
	{

		PrivateFont					font;
		public System.Drawing.Font	Font { get { return font; } }

		public Typeface				Typeface { get { return wpfTypeface; } }
		public VTypeface2			VTypeface { get { return vTypeface; } }

		Typeface					wpfTypeface;
		VTypeface2					vTypeface;

		#region Resource Stuff

		/// <summary>
		/// Alive and valid only while both the drawing font and the vector typeface are present;
		/// disposing clears the font, so both turn false.
		/// </summary>
		public override bool		IsAlive { get { return font != null && wpfTypeface != null; } }
		public override bool		IsValid { get { return font != null && wpfTypeface != null; } }
		public override object		Value { get { return font; } }

		protected override bool		KeepAlive { get { return IsValid; } }


		public override ResourceInfo    ResourceInformation
		{
			get
			{
				string						psName	= null;
				if (ParameterSet is IResourcePSName)
					psName	= ((IResourcePSName) ParameterSet).GetResourcePSName();

				return new ResourceInfo(ResourceCategories.TextFont, psName);
			}
		}

		public override ResourceMemoryLoad  ResourceMemoryUse
		{
			get
			{
				return new ResourceMemoryLoad(	// System Memory: Font is ref'ed by Font Cache
												new MemoryUsage(1024*16, true), 
												// Video Memory: no video memory needed
												MemoryUsage.None);
			}
		}

		#endregion


		/// ---------------------------------------------------------------
		/// I N I T
		/// ---------------------------------------------------------------

		public void SetFont(PrivateFont font, Typeface wpfTypeface, VTypeface2 vTypeface)
		{
			this.font			= font;								
			this.wpfTypeface	= wpfTypeface;
			// The typeface is cloned so later changes to the caller's instance don't reach this
			// resource; null stays null.
			this.vTypeface		= vTypeface == null ? null : (VTypeface2) vTypeface.Clone();
			// Bumping the generation after the fields are set lets holders of the old font notice
			// it was replaced.
			this.generation	   	+= 1;	// Inc Generation to trigger a re-allocation!
		}

		public VResGdiFont(VResourceManager manager, PrivateFont font, Typeface wpfTypeface, VTypeface2 vTypeface) 
			: base(manager, null)
		{
			SetFont(font, wpfTypeface, vTypeface);
		}


		protected override void DisposeResourceInternal()
		{
			DisposeUnmanagedResource();

			base.DisposeResourceInternal();
		}

		/// Follows the disposing pattern to silently dispose everything
		/// (DX WILL choke, if you dispose a resource multiple times!)
		protected override void DisposeUnmanagedResource()
		{
			try
			{
				if (font != null)
				{
					// The field is cleared right after disposing, so a repeated dispose call skips
					// the font instead of disposing it twice.
					font.Dispose();
					font = null;
				}
			}
			catch { }

			base.DisposeUnmanagedResource();
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>
		/// A string that represents the current object.
		/// </returns>
		public override string ToString()
		{
			// Either part prints as "<null>" when missing, e.g. after disposal.
			return string.Format("GDI:{0}, WPF:{1}",
				font == null ? "<null>" : font.Font.FontFamily.ToString(),
				wpfTypeface == null ? "<null>" : wpfTypeface.ToString());
		}
	}
}
