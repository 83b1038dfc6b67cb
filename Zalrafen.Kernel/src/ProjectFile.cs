/*
 * Holds a project's identity and configuration and moves it between two stored forms. One form is
 * indented UTF-8 XML written through a shared XmlSerializer; the other is a binary form handled by
 * IOUtils and the Serialize/Deserialize pair. FromStream buffers its input and chooses between the
 * two by the first two bytes. UriManager, ProjectData, GetProjectLicense and the publish helpers
 * only yield results after one of the Initialize overloads has run. Initialize builds a UriManager
 * from an ordered list of scheme managers. Dispose releases that manager and raises Disposed.
 */
using System ;
using System . Collections . Generic ;
using System . IO ;
using System . Runtime . Serialization ;
using System . Security . Cryptography ;
using System . Text ;
using System . Windows . Media ;
using System . Xml ;
using System . Xml . Serialization ;
using Zalrafen . Kernel ;
using Zalrafen . Kernel . IO ;
using Zalrafen . Kernel . Tools ;
using ICSharpCode . SharpZipLib . Zip ;
using Zalrafen . License ;
using Zalrafen . Remoting4 ;
using Zalrafen . Remoting4 . MachineService ;
using Zalrafen . Remoting4 . MachineService . VMS2 ;


namespace Zalrafen . Kernel . Sys
{
  [XmlRoot ( "ZalrafenProject" )]
  public class ProjectFile : IVSerializable , IDisposableEx , ICloneable , IServiceProvider
  {
    /// <summary>
    /// Shared by every instance and built once in the static constructor; each serialize and
    /// deserialize call locks on it, so XML reads and writes run one at a time.
    /// </summary>
    static XmlSerializer XML;
    Guid id;
    /// <summary>
    /// Regenerated by both the XML writer and Serialize just before it is written, so every save
    /// carries a new GenerationID while ID stays the same.
    /// </summary>
    Guid save_id;
    string projectDesignPath;
    ProjectConfig config;
    ProjectData projectData;
    bool needSave;
    UriManager uriManager;
    bool disposed;
    /// <summary>
    /// Holds the Version attribute as read from XML; only FromStream reads it, to decide on the
    /// font upgrade.
    /// </summary>
    string fileVersion;

    static ProjectFile()
    {
      try
      {
        XML = new XmlSerializer( typeof( ProjectFile ) );
      }
      catch
      {
      }
    }

    public Zalrafen . Remoting4 . PublishContext PublishContext { get; set; }

    [XmlAttribute( "GenerationID" )]
    public Guid _GenerationID
    {
      get
      {
        return save_id;
      }
      set
      {
        save_id = value;
      }
    }

    [XmlElement( "Config" )]
    public ProjectConfig Config
    {
      get
      {
        return config;
      }
      set
      {
        config = value;
      }
    }

    [XmlIgnore]
    public ProjectData ProjectData
    {
      get
      {
        return projectData;
      }
    }

    [XmlIgnore]
    public bool NeesSave
    {
      get
      {
        return needSave;
      }
    }

    /// <summary>
    /// Raises NeedSaveChanged only on a real transition, so repeated OnModified calls fire it once.
    /// </summary>
    void SetNeedSave( bool value )
    {
      if ( value != needSave )
      {
        needSave = value;
        if ( NeedSaveChanged != null )
        {
          NeedSaveChanged( this , null );
        }
      }
    }

    public event EventHandler NeedSaveChanged;

    [XmlAttribute( "Version" )]
    public string _Version
    {
      get
      {
        var kernelVersion = LicInfo.GetVersion( this );
        return kernelVersion . ToString( 4 );
      }
      // The Version attribute read from a file is kept for FromStream; the getter always reports
      // the value from LicInfo.
      set
      {
        fileVersion = value;
      }
    }

    [XmlAttribute( "ID" )]
    public Guid ID
    {
      get
      {
        return id;
      }
      set
      {
        id = value;
      }
    }

    public Guid SaveID
    {
      get
      {
        return save_id;
      }
    }

    void OnModified()
    {
      SetNeedSave( true );
      if ( Modified != null )
      {
        Modified( this , EventArgs . Empty );
      }
    }

    public event EventHandler Modified;

    public string ProjectDesignPath
    {
      get
      {
        return projectDesignPath;
      }
    }
    






    /// <summary>
    /// Used by Clone; leaves id, config and the flags at their defaults until CopyFrom fills them.
    /// </summary>
    ProjectFile()
    { }

    public ProjectFile( string name )
    {
      id = Guid . NewGuid ( );
      SetNeedSave( true );

      config = new ProjectConfig( name );
      try
      {
        System . Security . Principal . WindowsIdentity wi =
          System . Security . Principal . WindowsIdentity .
          GetCurrent ( );
        config . General . Author = wi . Name . Split( '\\' ) [1];

        Microsoft . Win32 . RegistryKey key =
              Microsoft . Win32 . Registry . LocalMachine .
              OpenSubKey
                (
                "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion" ,
                false
                );

        var organization = key . GetValue
          ( "RegisteredOrganization" , "" )
          as string;
        var owner
        = key . GetValue
          ( "RegisteredOwner" , "" )
          as string;

        string c = null;
        if ( string . IsNullOrEmpty( organization ) == false )
        {
          c = organization;
        }
        else if ( string . IsNullOrEmpty( owner ) == false )
        {
          c = owner;
        }

        if ( c != null )
        {
          config . General . Copyright =
            string . Format( "{0} {1}" , DateTime . Now . Year , c );
        }
      }
      catch
      {
      }
    }


    public void ToStream( Stream stream )
    {
      ToStream( stream , true );
    }

    public string ToXML()
    {
      using ( System . IO . MemoryStream stream = new MemoryStream() )
      {
        ToStream( stream , true );
        stream . Flush( );
        // GetBuffer returns the whole backing array, which can be longer than the data, so only
        // Length bytes are decoded.
        return System . Text . Encoding . UTF8 . GetString( stream . GetBuffer() , 0 , (int)stream . Length );
      }
    }

    /// <summary>
    /// The public callers always pass true; the false branch hands the object to IOUtils for the
    /// binary form.
    /// </summary>
    void ToStream( Stream stream , bool asXML )
    {
      if ( asXML )
      {
        lock ( XML )
        {
          XmlWriterSettings settings = new XmlWriterSettings( );
          settings . Indent = true;
          // The declaration is omitted and the empty prefix mapping added below stops xsi/xsd
          // namespace attributes, so the root is a bare ZalrafenProject element.
          settings . OmitXmlDeclaration = true;
          settings . Encoding = System.Text.Encoding . UTF8;

          XmlWriter write = XmlWriter . Create( stream , settings );

          XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

          ns . Add( "" , "" );

          // Set before Serialize so the GenerationID attribute written out is this save's id.
          save_id = Guid . NewGuid( );

          XML . Serialize( write , this , ns );
          write . Flush( );
        }
      }
      else
      {
        IOUtils . Serialize( stream , this );
      }
    }

    /// <summary>
    /// Copies the whole input into memory because two bytes are peeked and the position reset,
    /// which the source stream might not support.
    /// </summary>
    public static ProjectFile FromStream( Stream stream , out Version assemblyVersion )
    {
      MemoryStream mem = new MemoryStream();

      byte [] data = new byte[512];
      while ( true )
      {
        var l = stream . Read( data , 0 , data . Length );
        if ( l == 0 ) break;
        mem . Write( data , 0 , l );
      }
      mem . Position = 0;

      var sig =
        ( mem . ReadByte( ) << 8 )
        |
        ( mem . ReadByte( ) );

      mem . Position = 0;

      // 0x1F8B is the gzip magic number; such data goes to the binary deserializer, which also
      // supplies assemblyVersion, and anything else is parsed as XML.
      if ( sig == 0x1F8B )
      {
        return (ProjectFile)
        IOUtils .
        Deserialize( mem , out assemblyVersion );
      }

      lock ( XML )
      {
        ProjectFile o = (ProjectFile)XML . Deserialize( mem );

        try
        {
          assemblyVersion = new Version( o . fileVersion );
        }
        catch
        {
          assemblyVersion = new Version( 0 , 0 , 0 , 0 );
        }
        if ( assemblyVersion . Major < 4 )
        {
          o . config . Fonts . UpdateToZalrafen4( );
        }

        return o;
      }
    }

    /// <summary>
    /// The file version is discarded, but the font upgrade in FromStream still applies.
    /// </summary>
    public static ProjectFile FromXML ( string xml )
    {
      using ( System . IO . MemoryStream stream = 
        new MemoryStream( System . Text . Encoding . UTF8 . GetBytes ( xml ) ) )
      {
        return FromStream( stream , out _ );
      }
    }
    
    /// <summary>
    /// Binary layout version 2 is id, config, then a newly generated save id; Deserialize reads the
    /// same fields in the same order and must change together with this.
    /// </summary>
    public void Serialize(
      ISerializer serializer ,
      StreamingContext context )
    {
      serializer . WriteVersion( 2 );
      serializer . WriteStruct( id );
      serializer . Write( config );

      save_id = Guid . NewGuid( );

      serializer . WriteStruct( save_id );
    }

    public void Deserialize(
      IDeserializer deserializer ,
      StreamingContext context )
    {
      deserializer . ReadVersion( 2 );
      id = deserializer . ReadStruct< Guid>( );
      config = ( ProjectConfig )deserializer . ReadObject( );
      save_id = deserializer . ReadStruct< Guid>( );
    }


    object ICloneable . Clone() { return Clone() ; }
    /// <summary>
    /// The copy gets id and config only, not the save id, design path, UriManager or ProjectData,
    /// so it needs its own Initialize, and it starts marked as needing a save.
    /// </summary>
    public ProjectFile Clone()
    {
      ProjectFile obj = new ProjectFile();
      obj . CopyFrom( this );
      return obj;
    }


    /// <summary>
    /// Reuses an existing config through its CopyFrom, otherwise clones the source's config; it
    /// always ends in OnModified, so needSave becomes true and Modified fires.
    /// </summary>
    public void CopyFrom( ProjectFile from )
    {
      id = from.id;
      if ( config != null )
      {
        config . CopyFrom( from . config );
      }
      else
      {
        config = (ProjectConfig)from . config . Clone();
      }

      OnModified();
    }

    public UriManager UriManager
    {
      get
      {
        return uriManager;
      }
    }

    /// <summary>
    /// Runs once: a later call returns true without change. The managers are added in this order:
    /// file rooted at cwd, zip over uriColl and zip, asset reading through the zip manager,
    /// HTTP/FTP, internal.
    /// </summary>
    public bool Initialize(
      string cwd, UriCollection uriColl , ZipFile zip )
    {
      if ( uriManager != null ) return true;

      UriManager mgr = new UriManager(this);
      mgr . SchemeManagers . Add( new FileSchemeManager( cwd , false ) );
      var zipMan = new
                     ZalrafenZipSchemeManager( uriColl , zip ) ;
      mgr . SchemeManagers . Add( zipMan );
                               
      mgr . SchemeManagers . Add ( new ZalrafenAssetSchemeManager ( zipMan , false ) );
      mgr . SchemeManagers . Add ( new HttpFtpSchemeManager ( ) );
      mgr . SchemeManagers . Add ( new ZalrafenInternalSchemeManager ( ) );

      uriManager = mgr;

      projectData = new ProjectData(this);

      return true;
    }

    public bool Initialize( string projectDesignPath )
    {
      return Initialize( projectDesignPath , Guid.Empty , null );
    }

    public bool Initialize( Guid projectID , ClientIntern vms2Client )
    {
      return Initialize( null , projectID , vms2Client );
    }

    public bool Initialize(
      string projectDesignPath , 
      Guid projectId, ClientIntern vms2Client )
    {
      if ( uriManager != null ) return true;

      this.projectDesignPath = projectDesignPath;

      // proj is true when a design path is given; its negation is passed to the file, project,
      // asset and VMS asset managers.
      bool proj = projectDesignPath != null;

      UriManager mgr = new UriManager( this );
      mgr . SchemeManagers . Add(
        new FileSchemeManager( projectDesignPath , !proj ) );

      // A null path selects the VMS-backed project manager keyed by projectId and vms2Client;
      // otherwise a manager over the design path is used, and the asset manager below wraps
      // whichever was chosen.
      var pMan =
        projectDesignPath == null
        ?
        (SchemeManager)
        new ZalrafenProjectSchemeManagerVMS(
        projectId, true, vms2Client , false )
        :
        new ZalrafenProjectSchemeManager( projectDesignPath , !proj )
        ;

      mgr . SchemeManagers . Add( pMan );

      mgr . SchemeManagers . Add(
        new ZalrafenAssetSchemeManager( pMan , !proj ) );

      mgr . SchemeManagers . Add( new HttpFtpSchemeManager( ) );
      mgr . SchemeManagers . Add( new ZalrafenInternalSchemeManager( ) );
      mgr . SchemeManagers . Add( 
        new VMSAssetSchemeManager( !proj , vms2Client , false , false ) );

      uriManager = mgr;

      projectData = new ProjectData( this );

      return true;
    }

    /// <summary>
    /// Before Initialize this logs E20037 and returns null instead of reading the license.
    /// </summary>
    public VProjectLicense GetProjectLicense()
    {
      if ( uriManager != null )
      {
        return config . ProjectLicense . GetProjectLicense( uriManager );
      }
      else
      {
        VLog . Error(
          SR . Project_Module , SR . E20037 , VPopup . Never );
      }
      return null;
    }

    /// <summary>
    /// The out values are cleared first, so a null return leaves both null.
    /// </summary>
    public RSACryptoServiceProvider GetProjectRSA(
      out string prjName , out string licensee )
    {
      prjName = null;
      licensee = null;
      var pl = GetProjectLicense();
      if ( pl == null ) return null;
      prjName = pl . ProjectName;
      licensee = pl . Licensee;
      return pl . RSA;
    }

    /// <summary>
    /// The license is kept only if caller's bit is in SignSceneWhen, and it is dropped when that
    /// bit is also in SignSceneAsk and ask returns false. With When = A|B and Ask = B, caller B
    /// with a false answer gets no license, while caller A keeps it unasked. A null ask counts as
    /// consent.
    /// </summary>
    public PublishContext CreatePublishContext(
      PublishOptions options , SignSceneWhen caller , AskHandler ask )
    {
      var prjLic = GetProjectLicense();
      if ( prjLic != null )
      {
        if ( ( config . ProjectLicense . SignSceneWhen & caller ) == 0 )
        {
          prjLic = null;
        }
        else if (
          ( config . ProjectLicense . SignSceneAsk & caller ) != 0 &&
            ask != null &&
            ask . Invoke(
                      string . Format(
                        SR . Project_Sign_Title ,
                        prjLic . ProjectName ,
                        prjLic . Licensee ) ,
                      SR . Project_Sign_Query
                    ) == false
        )
        {
          prjLic = null;
        }
      }

      // Empty serials clear both serials and access; otherwise a When/Ask rejection clears only
      // serials, and access is still passed on.
      var serials = config . SystemLock . Serials;
      var access = config . SystemLock . Access;
      if ( serials . Length == 0 )
      {
        serials = null;
        access = null;
      }
      else
      {
        if ( ( config . SystemLock . When & caller ) == 0 )
        {
          serials = null;
        }
        else if (
          ( config . SystemLock . Ask & caller ) != 0 &&
            ask != null &&
            ask . Invoke(
                      SR . Project_Module ,
                      SR . SystemLock_Query
                    ) == false
        )
        {
          serials = null;
        }
      }

      return new PublishContext( prjLic , options , serials , access );
    }






    ~ProjectFile()
    {
      Dispose( false );
    }

    public void Dispose()
    {
      Dispose( true );
      GC . SuppressFinalize( this );
    }

    /// <summary>
    /// disposed is set first, so repeated or re-entrant calls do nothing. The finalizer path
    /// touches no managed objects and raises no event. uriManager is nulled in finally even if its
    /// Dispose throws.
    /// </summary>
    void Dispose( bool disposing )
    {
      if ( ! disposed )
      {
        disposed = true;
        if ( disposing )
        {
          if ( uriManager != null )
          {
            try
            {
              uriManager . Dispose( );
            }
            finally
            {
              uriManager = null;
            }
          }

          if ( Disposed != null )
          {
            Disposed ( this , EventArgs . Empty );
          }
        }
      }
    }

    public bool IsDisposed
    {
      get
      {
        return disposed;
      }
    }

    public event EventHandler Disposed;

    /// <summary>
    /// Only UriManager is served; it is null before Initialize and after Dispose.
    /// </summary>
    object IServiceProvider . GetService ( Type serviceType )
    {
      if ( serviceType == typeof ( UriManager ) ) return uriManager;
      else return null;
    }

    public void InitializeAssetHandling ( )
    {
      AssetHandler . DefaultAssetHandling . SetProjectHandler( null , null );
    }


    /// <summary>
    /// Fills publish metadata from ID and config; Author is set to null rather than taken from
    /// config.General.Author.
    /// </summary>
    public Zalrafen . Remoting4 . PublishContext CreatePublishContext()
    {
      var ret = new Zalrafen . Remoting4 . PublishContext();

      ret.ProjectID = ID;
      ret.Title = config.General.Name;
      ret.Description = config.Description.Description;
      ret.Author = null;
      ret.Thumbnail = config.General.IconBase64;


      return ret;
    }
  }
}
