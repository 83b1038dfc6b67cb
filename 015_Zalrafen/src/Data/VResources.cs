/*
 * Wraps an XML document and an XSL transform as resources held by a VResourceManager. XML can be
 * loaded in the background through a delegate's BeginInvoke. The worker parses the stream from the
 * renderer's URI manager into staged fields. The completion callback then installs the document,
 * navigator and namespace manager and calls InvalidateCreators. IsValid, IsAlive and Value each
 * depend solely on whether a document or transform is set.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Misc;

using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace Zalrafen.Data
{
	#region VResXPathDocument

	/// <summary>
	/// The Resource of an XPathDocument (XML file).
	/// </summary>
	public class VResXPathDocument : VResource
	{
		/// <summary>
		/// Non-null while a load is running, so a second SetXPathDocumentAsync call during that
		/// time is dropped rather than queued.
		/// </summary>
		internal IAsyncResult asyncResult = null;

		#region Async Functions

		private delegate void SetXPathDocumentAsync_DL(VResourceManager manager, ZalrafenUri uri, string ns1, string ns2, string ns3, string ns4);

		internal void SetXPathDocumentAsync(VResourceManager manager, ZalrafenUri uri, string ns1, string ns2, string ns3, string ns4)
		{
			if (asyncResult != null) return;
			SetXPathDocumentAsync_DL d = new SetXPathDocumentAsync_DL(SetXPathDocumentAsync_AS);
			asyncResult = d.BeginInvoke(manager, uri, ns1, ns2, ns3, ns4, new AsyncCallback(SetXPathDocumentAsync_CB), d);
		}

		/// <summary>
		/// The worker fills these staged fields, and the live fields are left untouched until the
		/// callback has seen EndInvoke succeed.
		/// </summary>
		System.Xml.XPath.XPathDocument async_xPathDoc = null;
		System.Xml.XPath.XPathNavigator async_xPathNav = null;
		System.Xml.XmlNamespaceManager async_xmlNSManager = null;
		private void SetXPathDocumentAsync_AS(VResourceManager manager, ZalrafenUri uri, string ns1, string ns2, string ns3, string ns4)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Parse;
			// DTDs are parsed, but with no resolver no external DTD or entity is fetched.
			settings.XmlResolver = null;
			// Disposing the reader also closes the stream returned by GetReadStream.
			settings.CloseInput = true;
			using (XmlReader reader = XmlReader.Create(manager.Renderer.UriManager.GetReadStream(uri), settings))
			{
				async_xPathDoc = new System.Xml.XPath.XPathDocument(reader);
			}
			async_xPathNav = async_xPathDoc.CreateNavigator();
			async_xmlNSManager = new System.Xml.XmlNamespaceManager(async_xPathNav.NameTable);
			// Each non-blank namespace URI not already bound to a prefix gets a fixed prefix, so a
			// first namespace "urn:a" makes XPath such as "NS1:item" resolve against it.
			if (ns1 != null && ns1.Trim() != "" && async_xmlNSManager.LookupPrefix(ns1) == null)
				async_xmlNSManager.AddNamespace("NS1", ns1);
			if (ns2 != null && ns2.Trim() != "" && async_xmlNSManager.LookupPrefix(ns2) == null)
				async_xmlNSManager.AddNamespace("NS2", ns2);
			if (ns3 != null && ns3.Trim() != "" && async_xmlNSManager.LookupPrefix(ns3) == null)
				async_xmlNSManager.AddNamespace("NS3", ns3);
			if (ns4 != null && ns4.Trim() != "" && async_xmlNSManager.LookupPrefix(ns4) == null)
				async_xmlNSManager.AddNamespace("NS4", ns4);
		}

		private void SetXPathDocumentAsync_CB(System.IAsyncResult ar)
		{
			try
			{
				SetXPathDocumentAsync_DL d = (SetXPathDocumentAsync_DL)ar.AsyncState;
				// EndInvoke rethrows any exception from the worker, so a failed parse is logged
				// and SetXPathDocument is skipped, keeping the previous document.
				d.EndInvoke(ar);

				SetXPathDocument(async_xPathDoc, async_xPathNav, async_xmlNSManager);

				async_xPathDoc = null;
				async_xPathNav = null;
				async_xmlNSManager = null;

				InvalidateCreators();
			}
			catch (Exception ex)
			{
				VLog.Error("XMLDocument", "Failed to read XML File", ex);
			}
			// Cleared outside the try, so a failed load still allows a new one to start.
			asyncResult = null;
		}

		#endregion

		#region Variables

		XPathDocument xPathDoc = null;
		XPathNavigator xPathNav = null;
		XmlNamespaceManager xmlNSManager = null;

		public override bool IsValid {
			get { return xPathDoc != null; }
		}

		public override bool IsAlive {
			get { return xPathDoc != null; }
		}

		public override object Value {
			get { return xPathDoc; }
		}

		#endregion Variables

		#region Functions
		public void SetXPathDocument(XPathDocument xPathDoc, XPathNavigator xPathNav, XmlNamespaceManager xmlNSManager)
		{
			this.xPathDoc = xPathDoc;
			this.xPathNav = xPathNav;
			this.xmlNSManager = xmlNSManager;
		}

		public XPathNavigator GetXPathNavigator()
		{
			return xPathNav;
		}

		public XmlNamespaceManager GetNamespaceManager()
		{
			return xmlNSManager;
		}
		#endregion

		#region Constructor
		public VResXPathDocument(VResourceManager manager, XPathDocument xPathDoc, XPathNavigator xPathNav, XmlNamespaceManager xmlNSManager)
			: base(manager, null, typeof(XPathDocument))
		{
			SetXPathDocument(xPathDoc, xPathNav, xmlNSManager);
		}
		#endregion Constructor

		#region Watching
		private Uri watchUri = null;

		public override void Watch(Uri uri)
		{
			// Only one URI is watched at a time; passing null just removes the current watch.
			Unwatch();
			if (uri != null)
			{
				ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
				this.watchUri = uri;
			}
		}

		public override void Unwatch()
		{
			if (watchUri != null)
			{
				try
				{
					ResourceManager.Renderer.UriManager.Unwatch(watchUri, ResourceManager, this);
				}
				finally
				{
					// Cleared even if Unwatch throws, so the same URI is not unwatched twice.
					watchUri = null;
				}
			}
		}
		#endregion

		#region ToString
		public override string ToString()
		{
			if (xPathDoc == null)
				return "<none>";
			else
				return "XPathDocument " + ParameterSet.ToString();
		}
		#endregion
	}
	#endregion VResXPathDocument

	#region VResXslTransform

	public class VResXslTransform : VResource
	{
		internal IAsyncResult asyncResult = null;

		#region Variables
		XslTransform xsl = null;
		public override bool IsValid
		{
			get { return xsl != null; }
		}

		public override bool IsAlive
		{
			get { return xsl != null; }
		}

		public override object Value
		{
			get { return xsl; }
		}

		public XslTransform XSL
		{
			get { return xsl; }
		}
		#endregion Variables

		#region Constructor
		public VResXslTransform(VResourceManager manager, XslTransform xsl)
			: base(manager, null, typeof(XslTransform))
		{
			SetXSL(xsl);
		}
		#endregion Constructor

		public void SetXSL(XslTransform xsl)
		{
			this.xsl = xsl;
		}
	}
	#endregion VResXslTransform
}
