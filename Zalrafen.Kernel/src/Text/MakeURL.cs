/*
 * Builds a System.Uri from editable fragments and publishes it with a resolved local file name and
 * an existence flag. The fragments are a scheme, path, data pool, host, port, credentials, query
 * and fragment. The inputs live in group A and the outputs in group a. ValidateComponent2 rebuilds
 * the outputs when group A is flagged, and it adds group a to the returned groups whenever an
 * output value changes. The Persistent flag is copied into a plain field during validation, and
 * IUriLoader.GetURIs reads that copy. Because of this, a change to Persistent reaches loaders only
 * after the next validation pass.
 */
namespace Zalrafen.Text
{
    using System;	
    using System.ComponentModel;
    using System.Drawing.Design;
    using System.IO;
    using System.Net.Sockets;
    using System.Runtime;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using Microsoft.WindowsAPICodePack.Shell;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using DisplayNameAttribute = Zalrafen.Kernel.CModel.DisplayNameAttribute;
    using Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Sys;

    [MetaData]
    public class MakeURL : VComponent, IUriLoader
    {
        #region Constructors
		/// <summary>
		/// The numbers are stored as int in _Scheme and serialized, so they must not change.
		/// Members after FTP count on from 3, so User is 4 and Temp is 21. This is why Assets is
		/// given 22, which keeps it from colliding with any of them.
		/// </summary>
		public enum UriScheme
		{
            [DisplayName("Zalrafen: Zalrafen Project")]
            Zalrafen = 0,

            [DisplayName("Assets: Zalrafen Assets")]
            Assets = 22,

			[DisplayName("FILE: Absolute Filename")]
			FILE = 1,
			[DisplayName("HTTP: Web Server")]
			HTTP = 2,
			[DisplayName("FTP: FTP Server")]
			FTP = 3,

			[DisplayName("Local User")]
			User,
			[DisplayName("Local User Desktop")]
			UserDesktop,
			[DisplayName("Local User Documents")]
			UserDocuments,
			[DisplayName("Local User Downloads")]
			UserDownloads,
			[DisplayName("Local User Pictures")]
			UserPictures,
			[DisplayName("Local User Music")]
			UserMusic,
			[DisplayName("Local User Videos")]
			UserVideos,

			[DisplayName("Local Public")]
			Public,
			[DisplayName("Local Public Desktop")]
			PublicDesktop,
			[DisplayName("Local Public Documents")]
			PublicDocuments,
			[DisplayName("Local Public Downloads")]
			PublicDownloads,
			[DisplayName("Local Public Pictures")]
			PublicPictures,
			[DisplayName("Local Public Music")]
			PublicMusic,
			[DisplayName("Local Public Videos")]
			PublicVideos,

			[DisplayName("Local Sample Music")]
			SampleMusic,
			[DisplayName("Local Sample Pictures")]
			SamplePictures,
			[DisplayName("Local Sample Videos")]
			SampleVideos,

			[DisplayName("Temp Folder")]
			Temp,
		}

		/// <summary>
		/// The scheme whose field visibility was last applied. It starts null, so the first
		/// AdjustPropertyVisibility call always applies a layout.
		/// </summary>
		UriScheme? adjustedScheme = null;

		private VUri _Uri;
		private VString _LocalFileName;
		private VBoolean _Exists;
		protected VString _Path;
		protected VInt32 _Scheme;
		protected VInt32 _DataPool;
		protected VString _Host;
		protected VInt32 _Port;
		protected VString _User;
		protected VString _Password;
		protected VString _Query;
		protected VString _Fragment;
		protected VBoolean _Persistent;
		/// <summary>
		/// A snapshot of _Persistent taken at the start of each validation. GetURIs reads this
		/// snapshot instead of the live input.
		/// </summary>
		private bool __Persistent;

		/// <summary>
		/// Shows or hides the fragment inputs that the scheme uses, and refreshes designer editors
		/// only when the scheme differs from the last one applied. Zalrafen shows only DataPool.
		/// FTP shows host, port, user and password. HTTP also shows query and fragment. Every other
		/// scheme, including Assets and FILE, hides all of them.
		/// </summary>
		private void AdjustPropertyVisibility(UriScheme scheme)
		{
			if (adjustedScheme != scheme)
			{
				adjustedScheme = scheme;

				switch (scheme)
				{
					case UriScheme.Zalrafen:
						this._DataPool.Hidden = false;
						this._Host.Hidden = true;
						this._Port.Hidden = true;
						this._User.Hidden = true;
						this._Password.Hidden = true;
						this._Query.Hidden = true;
						this._Fragment.Hidden = true;
						break;
					case UriScheme.FTP:
						this._DataPool.Hidden = true;
						this._Host.Hidden = false;
						this._Port.Hidden = false;
						this._User.Hidden = false;
						this._Password.Hidden = false;
						this._Query.Hidden = true;
						this._Fragment.Hidden = true;
						break;
					case UriScheme.HTTP:
						this._DataPool.Hidden = true;
						this._Host.Hidden = false;
						this._Port.Hidden = false;
						this._User.Hidden = false;
						this._Password.Hidden = false;
						this._Query.Hidden = false;
						this._Fragment.Hidden = false;
						break;
					default:
						this._DataPool.Hidden = true;
						this._Host.Hidden = true;
						this._Port.Hidden = true;
						this._User.Hidden = true;
						this._Password.Hidden = true;
						this._Query.Hidden = true;
						this._Fragment.Hidden = true;
						break;
				}

				if (VRenderer.DesignMode && Global.GLOBALBRIDGE != null)
					Global.GLOBALBRIDGE.RefreshEditors(this, false);

			}
		}

		/// <summary>
		/// The inputs are created in group A. This tells the base class which groups count as
		/// inputs.
		/// </summary>
		protected override BGroup InputGroups => BGroup.A;

        // constructor
        public MakeURL(VSite site, String name) : base(site, name)
        {
			// Uri, LocalFileName and Exists are outputs in group a, and every other value is an
			// input in group A. The initial values match the DefaultValue attributes on the
			// properties.
			this._Uri = new VUri(BGroup.a, this);
			this._Path = new VString(BGroup.A, this, "");
			this._Path.Favored = true;
			this._Scheme = new VInt32(BGroup.A, this, (int)UriScheme.Zalrafen);
			this._DataPool = new VInt32(BGroup.A, this, (int)DataPoolEx.Static);
			
			this._Host = new VString(BGroup.A, this, "");
					
			this._Port = new VInt32(BGroup.A, this, 80);
						
			this._User = new VString(BGroup.A, this, "");
			
			this._Password = new VString(BGroup.A, this, "");
			
			this._Fragment = new VString(BGroup.A, this, "");
			this._Query = new VString(BGroup.A, this, "");
			this._Persistent = new VBoolean(BGroup.A, this, false);
			this._LocalFileName = new VString(BGroup.a, this, "");
			this._Exists = new VBoolean(BGroup.a, this, false);
		}
        #endregion

        #region Property: Uri
        [VBindable(VBindableSupport.Source)]
        public System.Uri Uri
        {
            get { return this._Uri.Value; }
        }
        #endregion

        #region Property: LocalFileName
        [VBindable(VBindableSupport.Source)]
        public string LocalFileName
        {
            get { return this._LocalFileName.Value; }
        }
        #endregion

        #region Property: Exists
        [VBindable(VBindableSupport.Source)]
        public bool Exists
        {
            get { return this._Exists.Value; }
        }
        #endregion

        #region Property: Path
        [Sort(0, 0)]
        [VCategory("Fragments")]
        [DefaultValue("")]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TextEditor(VTextType.PlainSingleLine, false)]			
        public string Path
        {
            get { return this._Path.Value; }
            set { this._Path.SetValue(value); }
        }
		#endregion

		#region Property: Scheme
		[VCategory("Fragments")]
		[DefaultValue(UriScheme.Zalrafen)]
		[Sort(1, 0)]
		[Visual(VisualFlag.Editable | VisualFlag.AutoUpdateProperty | VisualFlag.AlwaysShowReal)]
		public UriScheme Scheme
		{
			get { return (UriScheme)this._Scheme.Value; }
			set
			{
				// The port is swapped only when it still holds the other scheme's standard port.
				// Switching to FTP with Port 80 gives 21, and switching back to HTTP with 21 gives
				// 80. A custom port such as 8080 is kept.
				this._Scheme.SetValue((int)value);
				if (value == UriScheme.FTP && Port == 80)
					Port = 21;
				if (value == UriScheme.HTTP && Port == 21)
					Port = 80;
			}
		}
		#endregion

		#region Property: DataPool
		[VCategory("Fragments")]
		[DefaultValue(DataPoolEx.Static)]
		[Sort(2, 0)]
		public DataPoolEx DataPool
		{
			get { return (DataPoolEx)this._DataPool.Value; }
			set { this._DataPool.SetValue((int)value); }
		}
		#endregion

		#region Property: Host
		[Sort(3, 0)]
        [VCategory("Fragments")]
        [DefaultValue("")]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TextEditor(VTextType.PlainSingleLine, false)]
		public string Host
        {
            get { return this._Host.Value; }
            set { this._Host.SetValue(value); }
        }		
		#endregion

        #region Property: Port
		[Sort(4, 0)]
        [VCategory("Fragments")]
        [DefaultValue(80)]
		public int Port
        {
            get { return this._Port.Value; }
            set { this._Port.SetValue(value); }
        }		
		#endregion

        #region Property: User
		[Sort(5, 0)]
        [VCategory("Fragments")]
        [DefaultValue("")]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TextEditor(VTextType.PlainSingleLine, false)]
		public string User
        {
            get { return this._User.Value; }
            set { this._User.SetValue(value); }
        }		
		#endregion

        #region Property: Password
		[Sort(6, 0)]
		[VCategory("Fragments")]
        [DefaultValue("")]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TextEditor(VTextType.PlainSingleLine, false)]
		public string Password
        {
            get { return this._Password.Value; }
            set { this._Password.SetValue(value); }
        }		
		#endregion

		#region Property: Query
		[Sort(7, 0)]
		[VCategory("Fragments")]
		[DefaultValue("")]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[TextEditor(VTextType.PlainSingleLine, false)]
		public string Query
		{
			get { return this._Query.Value; }
			set { this._Query.SetValue(value); }
		}
		#endregion

		#region Property: Fragment
		[Sort(8, 0)]
		[VCategory("Fragments")]
		[DefaultValue("")]
		[Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[TextEditor(VTextType.PlainSingleLine, false)]
		public string Fragment
		{
			get { return this._Fragment.Value; }
			set { this._Fragment.SetValue(value); }
		}
		#endregion

		#region Property: Persistent
		[VCategory("Data")]
        [DefaultValue(false)]
		public bool Persistent { get { return this._Persistent.Value; } set { this._Persistent.SetValue(value); } }
		#endregion

		#region Serialization
		/// <summary>
		/// Writes version 5 followed by every value object. Deserialize must read them in exactly
		/// this order, and this order is not the field declaration order because Fragment comes
		/// after LocalFileName. The __Persistent snapshot and the visibility cache are not written,
		/// and they are rebuilt on the next validation.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(5);
			serializer.Write(this._Uri);
			serializer.Write(this._Path);
			serializer.Write(this._Scheme);
			serializer.Write(this._DataPool);
			serializer.Write(this._Host);
			serializer.Write(this._Port);
			serializer.Write(this._User);
			serializer.Write(this._Password);
			serializer.Write(this._Query);
			serializer.Write(this._Persistent);
			serializer.Write(this._LocalFileName);
			serializer.Write(this._Fragment);
			serializer.Write(this._Exists);
		}

		/// <summary>
		/// Restores the value objects in the same order Serialize wrote them. Adding or reordering
		/// an entry requires matching changes on both sides.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(5);
			this._Uri = (VUri)deserializer.ReadObject();
			this._Path = (VString)deserializer.ReadObject();
			this._Scheme = (VInt32)deserializer.ReadObject();
			this._DataPool = (VInt32)deserializer.ReadObject();
			this._Host = (VString)deserializer.ReadObject();
			this._Port = (VInt32)deserializer.ReadObject();
			this._User = (VString)deserializer.ReadObject();
			this._Password = (VString)deserializer.ReadObject();
			this._Query = (VString)deserializer.ReadObject();
			this._Persistent = (VBoolean)deserializer.ReadObject();
			this._LocalFileName = (VString)deserializer.ReadObject();
			this._Fragment = (VString)deserializer.ReadObject();
			this._Exists = (VBoolean)deserializer.ReadObject();
		}
        #endregion

        #region Process
        /// <summary>
        /// Runs only when an input in group A is flagged. It picks a builder by scheme, sets _Uri,
        /// and then publishes LocalFileName and Exists. Any output that changes adds BGroup.a to
        /// the returned groups.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != BGroup.None)
            {
                string localFileName;
                bool? exists;

                try
                {
                    if (VRenderer.DesignMode)
                    {
                        AdjustPropertyVisibility(this.Scheme);
                    }

                    // An empty name and a null exists mean nothing has been resolved yet. The
                    // check after the switch relies on both.
                    localFileName = "";
                    exists = null;

					__Persistent = this._Persistent.Value;

                    var scheme = this.Scheme;

                    // Leading and trailing separators are trimmed first. So "\data\x.png" is not
                    // treated as rooted, while "C:\data\x.png" is. For Zalrafen and Assets, a
                    // rooted path logs a warning and is built as FILE. Only the local scheme
                    // variable changes, and the stored Scheme stays as it was.
                    if (this.Path != null && System.IO.Path.IsPathRooted(
                        this.Path.Trim(
                            System.IO.Path.DirectorySeparatorChar,
                            System.IO.Path.AltDirectorySeparatorChar)))
                    {
                        if (scheme == UriScheme.Zalrafen || scheme == UriScheme.Assets)
                        {
                            VLog.Warning(this, SR.E21101, VPopup.Never);
                            scheme = UriScheme.FILE;
                        }
                    }    

                    switch (scheme)
                    {
                        case UriScheme.Zalrafen:
                        case UriScheme.Assets:
                            
                            var path = this.Path;
                            var pool = this.DataPool;

                            System.Uri uri = null;
                            if (scheme == UriScheme.Zalrafen)
                            {
                                // A Zalrafen URI is built from the selected data pool and the
                                // path. An Assets URI comes from the asset manager using the path
                                // alone, and DataPool is ignored.
                                uri = UriEx.FromDataPool(pool, path);
                            }
                            else if (scheme == UriScheme.Assets)
                            {
                                uri = ZalrafenAssetSchemeManager.GetAssetUri(path);
                            }

                            if (this._Uri.SetValue(uri))
                                groups |= BGroup.a;
						
							// A local path is resolved only for persistent components. A missing
							// file still yields the unchecked path with exists set to false. Any
							// other failure logs a warning and leaves the name empty and exists
							// null, which later publishes as false.
							if (__Persistent)
							{
								try
								{
									try
									{
										localFileName = renderer.UriManager.GetLocalFSPath(this._Uri.Value);
										exists = true;
									}
									catch (FileNotFoundException)
									{
										localFileName = renderer.UriManager.GetLocalFSPathUnchecked(this._Uri.Value);
										exists = false;
										
										if(VLog.IsInfoLevel)
											VLog.Info(this, String.Format(SR.E21102, this._Uri.Value.ToString()));
									}
								}
								catch (Exception exx)
								{
									VLog.Warning(this, SR.E21103, exx);
								}
							}

                            break;
                        case UriScheme.HTTP:
						{
							// A query without a leading marker gets "?" added, so "a=1" becomes
							// "?a=1". A query already starting with "?" or "#" passes through
							// unchanged, and an empty query adds nothing.
							string q = this.Query;
							if (!string.IsNullOrEmpty(q) && q[0] != '?' && q[0] != '#')
								q = "?" + q;
							var x = new UriBuilder(Uri.UriSchemeHttp, this.Host, this.Port, this.Path,  q);
							x.UserName = this._User.Value;
							x.Password = this._Password.Value;
						    x.Fragment = this._Fragment.Value;

                            // The built URI is converted to text and parsed back through
                            // UriEx.FromString before it is stored.
                            if (this._Uri.SetValue(UriEx.FromString(x.Uri.ToString())))
							groups |= BGroup.a;
						} break;

                        case UriScheme.FTP:
						{
							// The FTP path goes through UriManager.EncodePlus, unlike HTTP, and
							// the Query and Fragment inputs are not used.
							var x = new UriBuilder(Uri.UriSchemeFtp, this.Host, this.Port, UriManager.EncodePlus(this.Path));
							x.UserName = this._User.Value;
							x.Password = this._Password.Value;

                            if (this._Uri.SetValue(UriEx.FromString(x.Uri.ToString())))
							groups |= BGroup.a;
						} break;

                        case UriScheme.FILE:
                            // A blank or whitespace path clears the Uri and leaves the local name
                            // empty, so Exists publishes false.
                            if (!string.IsNullOrWhiteSpace(this.Path))
                            {
                                localFileName = File(renderer.UriManager, this.Path, ref groups);
                            }
                            else
                            {
                                if (this._Uri.SetValue(null))
                                    groups |= BGroup.a;
                            }
                            break;

                        case UriScheme.User:
                            // Each known-folder scheme joins that folder with Path through the
                            // overload that takes IKnownFolder.
                            localFileName = File(renderer.UriManager, KnownFolders.Profile, ref groups);
                            break;

                        case UriScheme.UserDesktop:
                            localFileName = File(renderer.UriManager, KnownFolders.Desktop, ref groups);
                            break;

                        case UriScheme.UserDocuments:
                            localFileName = File(renderer.UriManager, KnownFolders.Documents, ref groups);
                            break;

                        case UriScheme.UserDownloads:
                            localFileName = File(renderer.UriManager, KnownFolders.Downloads, ref groups);
                            break;

                        case UriScheme.UserPictures:
                            localFileName = File(renderer.UriManager, KnownFolders.Pictures, ref groups);
                            break;

                        case UriScheme.UserMusic:
                            localFileName = File(renderer.UriManager, KnownFolders.Music, ref groups);
                            break;

                        case UriScheme.UserVideos:
                            localFileName = File(renderer.UriManager, KnownFolders.Videos, ref groups);
                            break;

                        case UriScheme.Public:
                            localFileName = File(renderer.UriManager, KnownFolders.Public, ref groups);
                            break;

                        case UriScheme.PublicDesktop:
                            localFileName = File(renderer.UriManager, KnownFolders.PublicDesktop, ref groups);
                            break;

                        case UriScheme.PublicDocuments:
                            localFileName = File(renderer.UriManager, KnownFolders.PublicDocuments, ref groups);
                            break;

                        case UriScheme.PublicDownloads:
                            localFileName = File(renderer.UriManager, KnownFolders.PublicDownloads, ref groups);
                            break;

                        case UriScheme.PublicPictures:
                            localFileName = File(renderer.UriManager, KnownFolders.PublicPictures, ref groups);
                            break;

                        case UriScheme.PublicMusic:
                            localFileName = File(renderer.UriManager, KnownFolders.PublicMusic, ref groups);
                            break;

                        case UriScheme.PublicVideos:
                            localFileName = File(renderer.UriManager, KnownFolders.PublicVideos, ref groups);
                            break;

                        case UriScheme.SampleMusic:
                            localFileName = File(renderer.UriManager, KnownFolders.SampleMusic, ref groups);
                            break;

                        case UriScheme.SamplePictures:
                            localFileName = File(renderer.UriManager, KnownFolders.SamplePictures, ref groups);
                            break;

                        case UriScheme.SampleVideos:
                            localFileName = File(renderer.UriManager, KnownFolders.SampleVideos, ref groups);
                            break;

						case UriScheme.Temp:
							// The TEMP environment variable is passed as the full path here, so
							// Path is not combined with it.
							localFileName = File(renderer.UriManager, System.Environment.GetEnvironmentVariable("TEMP"), ref groups);
							break;
                    }

                    // The existence check runs only when no earlier branch decided it and a local
                    // name exists. System.IO.File.Exists returns false for directories, so User
                    // with an empty Path, which resolves to the profile folder itself, reports
                    // false. If the check throws, exists stays null and publishes false.
                    if (!exists.HasValue && localFileName != "")
                    {
                        try
                        {
                            exists = System.IO.File.Exists(localFileName);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Each output reports group a separately, so a change to the name alone still
                    // propagates.
                    if (this._LocalFileName.SetValue(localFileName))
                        groups |= BGroup.a;
                    if (this._Exists.SetValue(exists.GetValueOrDefault(false)))
                        groups |= BGroup.a;
                }
                catch (Exception exx)
                {
                    // Any unexpected failure logs an error and clears the Uri. LocalFileName and
                    // Exists keep their previous values because the steps that set them were
                    // skipped.
                    VLog.Error(this, SR.E21104, exx);
                    if (this._Uri.SetValue(null))
                        groups |= BGroup.a;
                }
            }

            return groups;
        }

        /// <summary>
        /// If the folder exists, it is combined with Path through System.IO.Path.Combine. A rooted
        /// Path replaces the folder, and an empty Path yields the folder itself. A missing folder
        /// logs an error, clears the Uri and returns an empty name. The returned path is not
        /// checked for existence here, and the caller's existence check handles that.
        /// </summary>
        private string File(UriManager uriManager, Microsoft.WindowsAPICodePack.Shell.IKnownFolder knownFolder, ref BGroup groups)
        {
            Uri uri = null;
            string path = "";
            if (!knownFolder.PathExists)
            {
                VLog.Error(this, String.Format(SR.E21105, knownFolder.GetType().Name));
            }
            else
            {
                path = System.IO.Path.Combine(knownFolder.Path, this.Path);
                uri = UriEx.FromPath(path);
            }

            if (this._Uri.SetValue(uri))
                groups |= BGroup.a;

            return path;
        }

        /// <summary>
        /// Sets the Uri from the given full path and then asks the UriManager for its local file
        /// system path. A missing file falls back to the unchecked path. Any other exception logs a
        /// warning and returns an empty string.
        /// </summary>
        private string File(UriManager uriManager, string fullpath, ref BGroup groups)
        {
                    if (this._Uri.SetValue(UriEx.FromPath(fullpath)))
                        groups |= BGroup.a;

            string localFileName = "";
            try
            {
                try
                {
                    localFileName = uriManager.GetLocalFSPath(this._Uri.Value);
                }
                catch (FileNotFoundException)
                {
                    localFileName = uriManager.GetLocalFSPathUnchecked(this._Uri.Value);
                    
                    if(VLog.IsInfoLevel)
                        VLog.Info(this, SR.E21106);
                }
            }
            catch (Exception exx)
            {
                VLog.Warning(this, SR.E21103, exx);
            }

            return localFileName;
        }
        
        /// <summary>
        /// In the optimization context this returns an empty array. It returns null when the last
        /// validation saw Persistent off. Otherwise it returns the single current Uri.
        /// </summary>
        Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
        {
			if (context == VModule.OptimizationContext)
			{
				return new Uri[0];
			}
			else if (!this.__Persistent)
			{
				return null;
			}
			else
			{
				return new Uri[] { this._Uri.Value };
			}
		}

		/// <summary>The address is made from the inputs, so it is never replaced.</summary>
		bool IUriLoader.SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			return false;
		}

		#endregion

        #region Tooltip Text
        /// <summary>
        /// Shows the absolute URI when one has been built, and otherwise falls back to the base
        /// tooltip.
        /// </summary>
        public override string GetToolTip()
        {
            if (this._Uri.Value != null)
                return this._Uri.Value.AbsoluteUri;
            return base.GetToolTip();
        }
        #endregion
    }
}
