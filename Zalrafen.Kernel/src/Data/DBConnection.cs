/*
 * Exposes a database connection as a configurable component: the component stores a database type,
 * a connection string and a resource property holding the live connection. When validation sees
 * group A dirty, it asks the resource manager for a VResDatabase through the RG generator, keyed
 * by a PS value carrying type and connection string. RG builds a new DBConnectionHost and either
 * installs it into the reused resource or wraps it in a new one. VResDatabase owns its host:
 * replacing or disposing it disposes the previous host and bumps the generation counter.
 * Serialization writes a version of 1 and then the three properties, and deserialization reads
 * them back in the same order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;

using VA = Zalrafen.Kernel.CModel;
using CModel = Zalrafen.Kernel.CModel;

using Math = System.Math;
using Regex = System.Text.RegularExpressions.Regex;

using VDebug = Zalrafen.Kernel.VLog;

using Component = Zalrafen.Kernel.CModel.VComponent;

using BN = Zalrafen.Kernel.CModel.BGroup;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using static Zalrafen.Native.Net;
using System.Data.Common;

namespace Zalrafen.Data
{
  /// DBConnection CLASS DEFINITION ///

  [MetaData]
  public class DBConnection : DBBase
  {
    /// <summary>
    /// Holds the DBType as a plain int; the Type property casts in both directions, so any int
    /// stored here is read back as a DBType even if it names no member.
    /// </summary>
    protected CModel.VInt32 _Type;
    protected CModel.VString _ConnectionString;
    private CModel.VResourceProperty _Database;

    /// <summary>
    /// Type and ConnectionString are created in BGroup.A, the group returned here, and
    /// ValidateComponent2 rebuilds the connection only when A is among the dirty groups.
    /// </summary>
    protected override BGroup InputGroups { get { return BGroup.A; } }

    /// <summary>
    /// Type of Database. OLEDB, ODBC, MySQL.
    /// </summary>
    [VA::VCategory("DataBase")]
    [DefaultValue(DBType.ODBC)]
    [VA::Sort(1, 0)]
    public DBType Type
    {
      get { return (DBType)_Type.Value; }
      set { _Type.SetValue((int)value); }
    }

    /// <summary>
    /// Connection String: e.g.: Server=localhost;Database=test;User=...;Password=...;Option=3
    /// </summary>
    [VA::VCategory("DataBase")]
    [DefaultValue("")]
    [VA::TextEditor(CModel.VTextType.PlainSingleLine, false), Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
    public string ConnectionString
    {
      get { return _ConnectionString.Value; }
      set { _ConnectionString.SetValue(value); }
    }

    /// <summary>
    /// Database Resource
    /// </summary>
    [VA::VCategory("DataBase")]
    [VA::VBindableAttribute(VA::VBindableSupport.Source)]
    public VResDatabase Database { get { return (VResDatabase)_Database.Value; } }

    public DBConnection(CModel.VSite site, string name) : base(site, name)
    {
      _ConnectionString = new CModel.VString(BGroup.A, this, "");
      _ConnectionString.Favored = true;

      _Type = new CModel.VInt32(BGroup.A, this, 1);
      _Type.Favored = true;

      // Lives in the lowercase group a, which ValidateComponent2 sets after regenerating the
      // resource, keeping the output apart from the inputs in A.
      _Database = new CModel.VResourceProperty(BGroup.a, this, typeof(VResDatabase));
    }

    protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Serialize(serializer, context);
      // Deserialize reads version 1 and then exactly this sequence of objects, so adding or
      // reordering a field here must be matched there.
      serializer.WriteVersion(1);
   
      serializer.Write(_Type);
			serializer.Write(_ConnectionString);
      serializer.Write(_Database);
    }

    protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);

      // Replaces the instances built in the constructor with the stored ones; a stream written in
      // another order fails at these casts.
      _Type = (CModel.VInt32)deserializer.ReadObject();
      _ConnectionString = (CModel.VString)deserializer.ReadObject();
      _Database = (CModel.VResourceProperty)deserializer.ReadObject();
    }

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      // IF COMPONENT IS DIRTY, BUILD LIST
      if ((groups & BGroup.A) != 0)
      {
				// The current resource is passed as the reuse candidate, so RG can swap the host
				// inside the existing VResDatabase instead of creating a new one.
				_Database.Value = renderer.ResourceManager.GetResource(this, _Database.Value, RG.SINGLETON, new PS(this.Type, this.ConnectionString));
        
        // Marks the Database output as changed, since the resource value may now hold a different
        // connection host.
        groups |= BGroup.a;
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    [MetaData]
    public class AliasDBConnectionTB : CModel.VComponentAlias<DBConnection>
    {
      public AliasDBConnectionTB()
      {
      }
    }

    /// <summary>
    /// ToString shows the connection string, while GetResourcePSName shows only the type, so a
    /// resource of type ODBC is listed in resource information as "Data Base: ODBC".
    /// </summary>
    private struct PS : IResourcePSName
    {
      public DBType Type;
      public string ConnectionString;

      public PS(DBType Type, string ConnectionString)
      {
        this.Type = Type;
        this.ConnectionString = ConnectionString;
      }

      public override string ToString()
      {
        return String.Format("{0}: {1}", Type, ConnectionString);
      }

      public string GetResourcePSName()
      {
        return String.Format("Data Base: {0}", this.Type);
      }
    }

    private class RG : IResourceGenerator
    {
      public static RG SINGLETON = new RG();

      public VResource GenerateResource(Kernel.CModel.IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {
        PS Param = (PS)parameterSet;

        // Stays null if the host constructor throws; the failure is logged without a popup and a
        // resource is still returned, whose IsAlive and IsValid then report false.
        DBConnectionHost connHost = null;
        try
        {
          connHost = new DBConnectionHost(Param.Type, Param.ConnectionString);
        }
        catch (System.Exception ex)
        {
          VLog.Error(creator, SR.E20801, ex, Zalrafen.Kernel.VPopup.Never);
        }

        VResDatabase res = null;

        // Reusing the existing resource makes SetConnectionHost dispose the old host before
        // installing the new one, possibly null.
        if (reuse is VResDatabase)
        {
          res = (VResDatabase)reuse;
          res.SetConnectionHost(connHost);
        }
        else
        {
          res = new VResDatabase(manager, connHost);
        }

        return res;
      }

      public MemoryPools ResourceMemoryPool
      {
        get { return MemoryPools.System; }
      }

      public Kernel.Tools.PerfMon.Token PerformanceToken
      {
        get { return VResourceManager.VResMiscToken; }
      }
    }
  }
}

namespace Zalrafen.Data
{
  /// <summary>
  /// Database resource
  /// </summary>
  /// <remarks>
  /// No Queue as Command and Transaction are single objects
  /// </remarks>

  public class VResDatabase : VResource
  {
    DBConnectionHost connHost;

    /// <summary>
    /// Liveness and validity both depend only on whether a host is installed; a failed connection
    /// attempt leaves both false.
    /// </summary>
    public override bool IsAlive { get { return connHost != null; } }
    public override bool IsValid { get { return connHost != null; } }

    public override object Value { get { return connHost; } }

    /// <remarks>Can only be called from the render thread</remarks>
    public override ResourceInfo ResourceInformation
    {
      get
      {
        string PSName = null;
        if (ParameterSet is IResourcePSName)
          PSName = ((IResourcePSName)ParameterSet).GetResourcePSName();
        return new ResourceInfo(ResourceCategories.Data, PSName);
      }
    }

    /// <remarks>Can be called from any thread</remarks>
    public override ResourceMemoryLoad ResourceMemoryUse
    {
      get
      {
        // No host means nothing is held; with a host the size is not measured, so Unknown is
        // reported.
        if (connHost == null)
          return ResourceMemoryLoad.None;

        return ResourceMemoryLoad.Unknown;
      }
    }

    public DBConnectionHost DBConnectionHost
    {
      get { return connHost; }
    }

    public void SetConnectionHost(DBConnectionHost connHost)
    {
      // The resource owns the host, so the previous one is disposed before the new reference is
      // stored.
      if (this.connHost != null)
        this.connHost.Dispose();

      this.connHost = connHost;

      // Incremented on every call, including the null assignment made during disposal, so every
      // host change yields a new generation.
      generation++;
    }

    public VResDatabase(VResourceManager resManager, DBConnectionHost connHost)
      : base(resManager, null)
    {
      SetConnectionHost(connHost);
    }

    #region [low level interface for derived-class]

    /// <summary>
    /// When overridden in a derived class, this function is called when the resource is actually disposed. 
    /// </summary>
    /// <remarks>
    /// The base class implementation will eventually call Resource.Dispose(), so when overriding this function,
    /// make sure to call the base implementation eventually.
    /// 
    /// Can only be called from the render thread
    /// </remarks>

    protected override void DisposeResourceInternal()
    {
      // Disposes the host and clears the reference before the base class finishes disposing the
      // resource.
      SetConnectionHost(null);

      base.DisposeResourceInternal();
    }
    #endregion

    public override string ToString()
    {
      return String.Format("DB {0}", connHost);
    }
  }
}
