/*
 * Wraps loaded XML data and compiled XSL transforms as resources. VResXPathDocument holds an XPath
 * document with its navigator and namespace manager, filled either directly through the
 * constructors and SetXPathDocument, or in the background. For a background load,
 * SetXPathDocumentAsync runs a delegate that parses the stream into the async_ fields, and the
 * completion callback publishes them through SetXPathDocument, then clears asyncResult so another
 * load can start. Each setter increments generation, and validity, value and memory reports follow
 * whether a document is set. VResXslTransform does the same for an XslCompiledTransform.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Data
{
  public class VResXPathDocument : VResource
  {
    internal IAsyncResult asyncResult; // null = not loading, not null = loading
    private readonly object asyncResultLock = new object();
    /// <summary>
    /// The worker writes only these async_ fields; the published fields below change only inside
    /// SetXPathDocument.
    /// </summary>
    private IXPathNavigable async_xPathDoc;
    private XPathNavigator async_xPathNav;
    private System.Xml.XmlNamespaceManager async_xmlNSManager;

    private IXPathNavigable xPathDoc;
    private XPathNavigator xPathNav;
    private System.Xml.XmlNamespaceManager xmlNSManager;

    /// <summary>
    /// Set only by the hasData overload and not reset by the other setters.
    /// </summary>
    private bool noData;

    private string _stringValue;

    public void SetString(string str)
    {
      this._stringValue = str;
    }

    public string StringValue
    {
      get
      {
        return this._stringValue;
      }
    }


    /// <summary> Size of the cash-data in memory </summary>
    private uint memorySize;
    
    /// <summary>
    /// Sets the XPathDocument async.
    /// No change, if asyncResult ! = null
    /// </summary>
    /// <param name="manager">The manager.</param>
    /// <param name="uri">The URI.</param>
    /// <param name="ns1">The ns1.</param>
    /// <param name="ns2">The ns2.</param>
    /// <param name="ns3">The ns3.</param>
    /// <param name="ns4">The ns4.</param>
    internal void SetXPathDocumentAsync(VResourceManager manager, Uri uri, string ns1, string ns2, string ns3, string ns4)
    {
      // A second request while a load runs is ignored; asyncResult is cleared only at the end of
      // the callback.
      if (asyncResult != null)
      {
        return;
      }

      SetXPathDocumentAsync_DL dl = new SetXPathDocumentAsync_DL(SetXPathDocumentAsync_AS);

      lock (asyncResultLock)
      {
        // The delegate is passed as state so the callback can call EndInvoke on it; delegate
        // BeginInvoke runs the method on a thread pool thread.
        asyncResult = dl.BeginInvoke(manager, uri, ns1, ns2, ns3, ns4, SetXPathDocumentAsync_CB, dl);
      }
    }

    /// <summary> 
    /// Delegate for async-invoke
    /// </summary>
    private delegate void SetXPathDocumentAsync_DL(VResourceManager manager, Uri uri, string ns1, string ns2, string ns3, string ns4);

    /// <summary>
    /// Runs on the worker thread: parses the stream, then builds a navigator and a namespace
    /// manager sharing its NameTable.
    /// </summary>
    private void SetXPathDocumentAsync_AS(VResourceManager manager, Uri uri, string ns1, string ns2, string ns3, string ns4)
    {
      using (Stream stream = manager.Renderer.UriManager.GetReadStream(uri))
      {
        try
        {
          // A seekable 1,000-byte stream gives 2000; a non-seekable stream keeps the previous
          // value, and a failing Length is ignored.
          if (stream.CanSeek)
          {
            // as this is not exact calculation - but we don't want to invest much time here, we used
            // a simple multiplication of the length by 2.
            memorySize = (uint) (stream.Length*2L);
          }
        }
        catch
        {
          // Ignore this
        }
        async_xPathDoc = new XPathDocument(stream);
      }

      async_xPathNav = async_xPathDoc.CreateNavigator();
      async_xmlNSManager = new System.Xml.XmlNamespaceManager(async_xPathNav.NameTable);

      string s;

      // Each non-blank namespace URI gets the fixed prefix NS1 to NS4 unless the manager already
      // maps it to a prefix; null or blank arguments add nothing.
      s = ns1;
      if(s != null && s.Trim() != "")
        if(async_xmlNSManager.LookupPrefix(s) == null)
          async_xmlNSManager.AddNamespace("NS1", s);

      s = ns2;
      if(s != null && s.Trim() != "")
        if(async_xmlNSManager.LookupPrefix(s) == null)
          async_xmlNSManager.AddNamespace("NS2", s);

      s = ns3;
      if(s != null && s.Trim() != "")
        if(async_xmlNSManager.LookupPrefix(s) == null)
          async_xmlNSManager.AddNamespace("NS3", s);

      s = ns4;
      if(s != null && s.Trim() != "")
        if(async_xmlNSManager.LookupPrefix(s) == null)
          async_xmlNSManager.AddNamespace("NS4", s);
    }

    private void SetXPathDocumentAsync_CB(IAsyncResult ar)
    {
      try
      {
        // EndInvoke rethrows any exception from the worker, so a failed load is logged and nothing
        // is published, leaving the previous document in place.
        SetXPathDocumentAsync_DL dl = ((SetXPathDocumentAsync_DL) ar.AsyncState);

        dl.EndInvoke(ar);

        // This overload leaves memorySize alone, so the worker's estimate stays in effect.
        SetXPathDocument(async_xPathDoc, async_xPathNav, async_xmlNSManager);

        // Cleanup "Memory-Footprint"
        async_xPathDoc = null;
        async_xPathNav = null;
        async_xmlNSManager = null;
      }
      catch (Exception ex)
      {
        VLog.Error(SR.XML_Module, SR.E20227, ex, VPopup.Never);
      }

      // Reached on success and on failure alike, which lets a later SetXPathDocumentAsync start
      // again.
      lock (asyncResultLock)
      {
        asyncResult = null; // Async might take time, so globally, this here is the end of async
      }

      indetermined = false; // Set to false if proceed
    }

    /// <summary>
    /// Validity, liveness and Value depend only on xPathDoc, not on the navigator or namespace
    /// manager.
    /// </summary>
    public override bool IsValid
    {
      get { return xPathDoc != null; }
    }

    public override bool IsAlive
    {
      get { return xPathDoc != null; }
    }

    public override object Value
    {
      get { return xPathDoc; }
    }

    public override ResourceInfo ResourceInformation
    {
      get
      {
        string name = null;

        // The name comes from the parameter set when it implements IResourcePSName and is null
        // otherwise.
        IResourcePSName resName = ParameterSet as IResourcePSName;
        if (resName != null)
          name = resName.GetResourcePSName();

        return new ResourceInfo(ResourceCategories.Data, name);
      }
    }

    public override ResourceMemoryLoad ResourceMemoryUse
    {
      get
      {
        if (xPathDoc == null)
          return ResourceMemoryLoad.None;

        // Reports the stored estimate, which stays 0 unless a seekable load or the memorySize
        // overload set it.
        return new ResourceMemoryLoad(new MemoryUsage((long)memorySize, true), MemoryUsage.None);
      }
    }

    public bool NoData { get { return noData; } }

    public XPathNavigator GetXPathNavigator()
    {
      return xPathNav;
    }

    public System.Xml.XmlNamespaceManager GetNamespaceManager()
    {
      return xmlNSManager;
    }

    /// <summary>
    /// Each overload replaces all three references together and increments generation; they differ
    /// only in also setting memorySize or noData.
    /// </summary>
    public void SetXPathDocument(
      IXPathNavigable xPathDoc,
      XPathNavigator xPathNav,
      System.Xml.XmlNamespaceManager xmlNSManager)
    {
      this.xPathDoc = xPathDoc;
      this.xPathNav = xPathNav;
      this.xmlNSManager = xmlNSManager;
      generation++;
    }

    public void SetXPathDocument(
      IXPathNavigable xPathDoc,
      XPathNavigator xPathNav,
      System.Xml.XmlNamespaceManager xmlNSManager,
      uint memorySize)
    {
      this.xPathDoc = xPathDoc;
      this.xPathNav = xPathNav;
      this.xmlNSManager = xmlNSManager;
      this.memorySize = memorySize;
      generation++;
    }

    public void SetXPathDocument(
      IXPathNavigable xPathDoc,
      XPathNavigator xPathNav,
      System.Xml.XmlNamespaceManager xmlNSManager,
      bool hasData)
    {
      this.xPathDoc = xPathDoc;
      this.xPathNav = xPathNav;
      this.xmlNSManager = xmlNSManager;
      this.noData = !hasData;
      generation++;
    }

    public VResXPathDocument(VResourceManager manager,
      IXPathNavigable xPathDoc,
      XPathNavigator xPathNav,
      System.Xml.XmlNamespaceManager xmlNSManager)
      : base(manager, null)
    {
      SetXPathDocument(xPathDoc, xPathNav, xmlNSManager);
    }

    public VResXPathDocument(VResourceManager manager,
      IXPathNavigable xPathDoc,
      XPathNavigator xPathNav,
      System.Xml.XmlNamespaceManager xmlNSManager,
      uint memorySize)
      : base(manager, null)
    {
      SetXPathDocument(xPathDoc, xPathNav, xmlNSManager, memorySize);
    }

    public VResXPathDocument(VResourceManager manager,
      IXPathNavigable xPathDoc,
      XPathNavigator xPathNav,
      System.Xml.XmlNamespaceManager xmlNSManager,
      bool hasData)
      : base(manager, null)
    {
      SetXPathDocument(xPathDoc, xPathNav, xmlNSManager, hasData);
    }

    private Uri watchUri;
    /// <summary>
    /// Unwatching first keeps at most one uri watched; watchUri is stored only after the UriManager
    /// accepted the watch, so Unwatch never calls it for a failed one.
    /// </summary>
    public override void Watch(Uri uri)
    {
      Unwatch();

      if (uri != null)
      {
        try
        {
          ResourceManager.Renderer.UriManager.Watch(uri, ResourceManager, this);
          watchUri = uri;
        }
        catch { watchUri = null; } // Ignore this error we simply can't watch the uri
      }
    }

    public override void Unwatch()
    {
      if (watchUri != null)
      {
        try
        {
          // The finally clears watchUri even when this call throws, so the exception propagates
          // but the same uri is not unwatched twice.
          ResourceManager.Renderer.UriManager.Unwatch(watchUri, ResourceManager, this);
        }
        finally
        {
          watchUri = null;
        }
      }
    }

    [Localizable(false)]
    public override string ToString()
    {
      if (xPathNav == null)
        return "<none>";
      { return xPathNav.InnerXml; }
    }
  }

  public class VResXslTransform : VResource
  {
    
    private XslCompiledTransform xsl;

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

    public override ResourceInfo ResourceInformation
    {
      get
      {
        string name = null;

        IResourcePSName resName = ParameterSet as IResourcePSName;
        if (resName != null)
          name = resName.GetResourcePSName();

        return new ResourceInfo(ResourceCategories.Data, name);
      }
    }

    public override ResourceMemoryLoad ResourceMemoryUse
    {
      get
      {

        if (xsl == null)
          return ResourceMemoryLoad.None;

        // A loaded transform has no size estimate, so Unknown is reported.
        return ResourceMemoryLoad.Unknown;
      }
    }

    public XslCompiledTransform XSL
    {
      get { return xsl; }
    }

    public void SetXSL(XslCompiledTransform xsl)
    {
      // Replacing the transform, including with null, increments generation.
      this.xsl = xsl;
      generation++;
    }

    public VResXslTransform(VResourceManager manager,
      XslCompiledTransform xsl)
      : base(manager, null)
    {
      SetXSL(xsl);
    }
  }
}
