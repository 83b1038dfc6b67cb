/*
 * Exposes a database connection as a node component: the provider type and connection string are
 * stored as Group0 properties. When that group is validated, the renderer's resource manager is
 * asked, through the nested generator, for a VResDatabase wrapping a DBConnectionHost built from
 * those two values. The resulting resource is published through the Group8 Database output.
 * VResDatabase owns its host and disposes the previous one whenever a new host is set or the
 * resource itself is disposed.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Data
{
  [Serializable]
  [SortAttribute(40)]
  [EditorBrowsable(EditorBrowsableState.Advanced)]
  [VToolBoxItemAttribute("DataBase", "DataBase", "Icons.Database.png", "Zalrafen.Nodes.Design")]
  [ClassIcon("Icons.Database.png", "Zalrafen.Nodes.Design")]
  [Category("Data")]
  public class DBConnection : DBBase
  {

    #region Struct

    /// <summary>
    /// Parameter set handed to the resource manager. It travels as a ValueType, so it is boxed
    /// there and unboxed again in GenerateResource.
    /// </summary>
    private struct PS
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

        return string.Format("{0}: {1}", Type, ConnectionString);
      }
    }

    class RG : IResourceGenerator
    {

      public static RG SINGLETON = new RG(); 

      #region IResourceGenerator Members

      public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
      {

        // The cast assumes a PS was passed, as ValidateComponent2 does; any other value type
        // throws InvalidCastException.
        PS ps = (PS)parameterSet;

        DBConnectionHost connHost = null;

        // A failing constructor is only logged and leaves connHost null. The resource is still
        // returned, but then reports IsAlive and IsValid as false.
        try
        {

          connHost = new DBConnectionHost(ps.Type, ps.ConnectionString);
        }
        catch (Exception ex)
        {

          VLog.Error("DB", "Error creating DB connection", ex, VPopup.None);
        }
        
        VResDatabase res = null;

        // Reusing the previous resource swaps in the new host, and SetConnectionHost disposes the
        // old one.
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
      #endregion
      #endregion
    }

    #region Variables
    
    protected VInt32 _Type;
    protected VString _ConnectionString;
    VResourceProperty _Database;

    #endregion
    #region Properties

    protected override Zalrafen.Kernel.CModel.BGroup InputGroups { get { return BGroup.Group0; } }

    [Sort(1)]
    [DefaultValue(DBType.SQL)]    
    [Category("DataBase")]
    public DBType Type
    {

      get { return (DBType)_Type.Value; }
      set { _Type.SetValue((int)value); }
    }

    [DefaultValue("")]
    [Category("DataBase")]
    [TextEditor(VTextType.MultiLine, false)]
    [System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
    public string ConnectionString
    {

      get { return _ConnectionString.Value; }
      set { _ConnectionString.SetValue(value); }
    }

    [Browsable(false)]
    [VBindable(VBindableSupport.Output)]
    [Category("DataBase")]
    public VResDatabase Database { get { return (VResDatabase)_Database.Value; } }

    #endregion
    #region Constructor

    public DBConnection(VSite site, string name)
      : base(site, name)
    {

      _ConnectionString       = new VString(BGroup.Group0, this, "");
      _ConnectionString.Favored = true;
      _Type                   = new VInt32(BGroup.Group0, this, (int)DBType.SQL);      
      _Type.Favored           = true;
      _Database               = new VResourceProperty(BGroup.Group8, this, typeof(VResDatabase));
    }

    #endregion

    #region Serialization

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {

      base.Serialize(serializer, context);

      const byte VERSION = 1;

      // Deserialize expects version 1 and then these three fields in this same order, so both
      // methods must change together.
      serializer.WriteVersion(VERSION);

      serializer.Write(_Type);
      serializer.Write(_ConnectionString);
      serializer.Write(_Database);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {

      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      _Type = (VInt32)deserializer.ReadObject();
      _ConnectionString = (VString)deserializer.ReadObject();
      _Database = (VResourceProperty)deserializer.ReadObject();
    }

    #endregion
    #region Misc

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {

      if ((groups & BGroup.Group0) != 0)
      {

        // Type and ConnectionString both live in Group0, so a change to either rebuilds the
        // resource. Group8 is then flagged because _Database belongs to it, which lets bound
        // consumers see the new value.
        _Database.Value = renderer.ResourceManager.GetResource(this, _Database.Value, RG.SINGLETON, new PS(Type, ConnectionString));

        groups |= BGroup.Group8;
      }
      return base.ValidateComponent2(renderer, device, groups);
    }

    #endregion
  }

  public class VResDatabase : VResource
  {

    #region Variables
    
    DBConnectionHost connHost;

    #endregion
    #region Properties

    public override bool IsAlive { get { return connHost != null; } }
    public override bool IsValid { get { return connHost != null; } }

    public override object Value { get { return connHost; } }
    
    public DBConnectionHost DBConnectionHost { get { return connHost; } }

    #endregion

    /// <summary>
    /// Disposes any host already held before storing the new one, and passing null just releases
    /// the current host. Setting the instance already held disposes it and then keeps it.
    /// </summary>
    public void SetConnectionHost(DBConnectionHost connHost)
    {

      if (this.connHost != null)
      {

        this.connHost.Dispose();
      }

      this.connHost = connHost;
    }

    #region constructor

    public VResDatabase(VResourceManager resManager, DBConnectionHost connHost)
      : base(resManager, null, typeof(DBConnectionHost))
    {

      SetConnectionHost(connHost);
    }

    #endregion
    #region destructor

    /// <summary>
    /// Setting null disposes the owned host before the base cleanup runs.
    /// </summary>
    protected override void DisposeResource()
    {

      SetConnectionHost(null);

      base.DisposeResource();
    }

    #endregion
  }
}
