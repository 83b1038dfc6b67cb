using System;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using SlimDX;
using Zalrafen.Kernel.Engine;

using XmlElement = System.Xml.XmlElement;
using XmlNode = System.Xml.XmlNode;
using XmlDocument = System.Xml.XmlDocument;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Defines the way Array components handle transitions made with a changed array count
	/// </summary>
	public enum ArrayDifferencesHandling
	{
		/// <summary>
		/// Behaves like KeepOldValues by default, but is able to automatically FillUp for all VArrayPositioner v3 positioners and effectors (not collectors).
		/// </summary>
		Automatic,

		/// <summary>
		/// Will keep the same amount of components than at the moment of transition start. These are configuration data defining components only.
		/// </summary>
		KeepOldValues,

		/// <summary>
		/// Will add new components with their property settings to fit the new array size. Those values will be the actual values too.
		/// </summary>
		FillUp
	};
}
