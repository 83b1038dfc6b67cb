/*
 * Holds loaded module data as a resource: either a parsed XML document or a spreadsheet workbook,
 * never both, plus the memory size reported to the resource manager. SetData and the two setters
 * swap the content while keeping that exclusivity. Watch registers a single URI with the
 * renderer's URI manager, with this resource as the watcher.
 */
using System;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using System.Xml;
using Syncfusion.XlsIO;

namespace Zalrafen.Kernel.Sys
{
	#region VResModuleData

	public class VResModuleData : VResource
	{
		private XmlDocument xmlDoc;
		private IWorkbook workbook;
		private uint memorySize;


		public XmlDocument XmlDocument { get { return xmlDoc; } }
		public IWorkbook Workbook { get { return workbook; } }
		public override bool IsValid { get { return xmlDoc != null || workbook != null; } }
		public override bool IsAlive { get { return xmlDoc != null || workbook != null; } }
		public override object Value
		{
			get
			{
				if (xmlDoc == null)
					return workbook;
				else
					return xmlDoc;
			}
		}
		public override ResourceInfo ResourceInformation
		{
			get
			{
				string name = null;
				if (ParameterSet is IResourcePSName)
				{
					name = ((IResourcePSName)ParameterSet).GetResourcePSName();
				}
				return new ResourceInfo(ResourceCategories.Data, name);
			}
		}
		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				if (xmlDoc == null && workbook == null)
					return ResourceMemoryLoad.None;

				return new ResourceMemoryLoad(new MemoryUsage(memorySize, true), MemoryUsage.None);
			}
		}


		public bool IsXml { get { return xmlDoc != null; } }
		public bool IsWorkbook { get { return workbook != null; } }


		public void SetData(XmlDocument xmlDoc, IWorkbook workbook, uint memorySize)
		{
			// If both documents are given, the workbook wins because SetWorkbookDocument clears
			// the XML; if neither is given, the content stays but size and generation still
			// change.
			if (xmlDoc != null)
				SetXmlDocument(xmlDoc);

			if (workbook != null)
				SetWorkbookDocument(workbook);


			this.memorySize = memorySize;

			generation++;
		}

		public void SetXmlDocument(XmlDocument xmlDoc)
		{
			// The old workbook is closed without saving before the XML replaces it.
			if (this.workbook != null)
				this.workbook.Close(false);
			this.workbook = null;

			this.xmlDoc = xmlDoc;
		}

		public void SetWorkbookDocument(IWorkbook workbook)
		{
			// Closes the previous workbook unless the same instance is passed in again.
			if (this.workbook != null && !object.ReferenceEquals(this.workbook, workbook))
				this.workbook.Close(false);

			this.workbook = workbook;

			this.xmlDoc = null;
		}

		public VResModuleData(VResourceManager manager, XmlDocument xmlDoc, IWorkbook workbook, uint memorySize)
			: base(manager, null)
		{
			SetData(xmlDoc, workbook, memorySize);
		}

		#region Watching

		private Uri watchUri;

		public override void Watch(Uri uri)
		{
			// Any previous URI is unwatched first, so at most one URI is watched at a time.
			Unwatch();

			if (uri != null)
			{
				ResourceManager.Renderer.UriManager.Watch(uri, this.ResourceManager, this);
				this.watchUri = uri;
			}
		}

		public override void Unwatch()
		{
			if (watchUri != null)
			{
				try
				{
					this.ResourceManager.Renderer.UriManager.Unwatch(this.watchUri, this.ResourceManager, this);
				}
				finally
				{
					// Cleared even if unwatching throws, so a later Watch does not unwatch the
					// same URI again.
					this.watchUri = null;
				}
			}
		}

		#endregion

		[System.ComponentModel.Localizable(false)]
		public override string ToString()
		{
			if (this.xmlDoc == null)
				return "<none>";
			return "ModuleData " + this.ParameterSet.ToString();
		}
	}
	#endregion
}
