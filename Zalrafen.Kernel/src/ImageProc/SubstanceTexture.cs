/*
 * Loads a Substance archive (.sbsar) as a renderer resource and exposes its graphs, texture
 * outputs and dynamic input properties on a node. The File, Graph, Flags and
 * OptimizeTextureChannels values belong to group A. Invalidating group A makes ValidateComponent2
 * fetch or swap the VResSubstance through the renderer's resource manager, clamp the graph index,
 * prune stale dynamic properties and let the resource add new ones. Outputs are bound on every
 * validation through SetOutputs. A small counter makes the resource's OnAfterValidation run once
 * after the Validation render phase. Serialization writes the fields in a fixed, versioned order,
 * followed by the dynamic property tags, which are restored once deserialization completes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.Sys;


namespace Zalrafen.ImageProc
{
	[CustomVerbs("Zalrafen.Designer.Wizards.SubstanceCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	[MetaData]
	public class SubstanceTexture : VComponent, IStringEnum, IRunlevel, IManagedCategories, IDynamicIcon, IUriLoader, IUriUpdate, IRenderPhaseNotification, ISubstanceNode
	{
		protected override BGroup InputGroups { get { return BGroup.A | BGroup.B; } }

		#region Data Members

		#region File

		VUri _File;

		[VCategory("Substance")]
		[Sort(1)]
		[DefaultValue(null)]
		[VBindable(VBindableSupport.None)]
		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.None, DataPoolExtensions = new string[] { "sbsar" })]
		public Uri File
		{
			get { return _File.Value; }
			set { _File.SetValue(value); }
		}

		#endregion

		#region Graph

		VString _Graph;

		[VCategory("Substance")]
		[Sort(2)]
		[VBindable(VBindableSupport.None)]
		[StringEnum]
		public string Graph
		{
			get { return _Graph.Value; }
			set { _Graph.SetValue(value); }
		}

		#endregion

		#region OutputSize

		VInt32 _Flags;

		[VCategory("Substance")]
		[Sort(3)]
		[VBindable(VBindableSupport.None)]
		public Zalrafen.ImageProc.Substance.TextureFlags Flags
		{
			get { return (Zalrafen.ImageProc.Substance.TextureFlags)_Flags.Value; }
			set { _Flags.SetValue((int)value); }
		}

		#endregion

		#region OptimizeTextureChannels

		VBoolean _OptimizeTextureChannels;

		[VCategory("Substance")]
		[Sort(4)]
		[VBindable(VBindableSupport.None)]
		public bool OptimizeTextureChannels
		{
			get { return _OptimizeTextureChannels.Value; }
			set { _OptimizeTextureChannels.SetValue(value); }
		}
		
		#endregion
		
		/// <summary>
		/// Position of the selected graph in resource.Graphs. It is serialized from version 3 on,
		/// re-derived from the Graph name during validation and clamped to the last available
		/// graph.
		/// </summary>
		int graphIndex = 0;
		
		#endregion

		#region Creation, Serialization & Cleanup

		public SubstanceTexture(VSite site, string name)
			: base(site, name)
		{
			_File = new VUri(BGroup.A, this);
			// The default points at a built-in archive, so a freshly created node has something to
			// load.
			_File.Value = UriEx.FromAbsoluteUri("internal://Misc/Primitives.sbsar");
			// Graph starts empty and hidden; validation fills it in and shows it once the resource
			// reports graph names.
			_Graph = new VString(BGroup.A, this, "") { Hidden = true };
			_Flags = new VInt32(BGroup.A, this, (int)Substance.TextureFlags.Default);
			_OptimizeTextureChannels = new VBoolean(BGroup.A, this, false);
			// Registration lets IRunlevel.OnInit invalidate group B; Dispose unregisters only on
			// the disposing path.
			Runlevels.Register(this);
			ShowStallWarning(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Runlevels.UnRegister(this);
			// The resource notification and mapping release run whether or not disposing is true.
			resource?.OnComponentDisposed(this);
			Substance.VResSubstance.DisposeMapping(this, ref mapping);
			base.Dispose(disposing);
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize must read the fields back in exactly this order.
			serializer.WriteVersion(3, Zalrafen6.V6_04, "Substance Loader", false);
			serializer.Write(_File);
			serializer.Write(_Graph);
			serializer.Write(_Flags);
			serializer.Write(_OptimizeTextureChannels);
			serializer.Write(graphIndex);
			// Each dynamic property tag is preceded by true, and a final false ends the list;
			// Deserialize loops on ReadBoolean to match.
			foreach (var i in Properties.OfType<VDynamicPropertyDescriptor>())
			{
				serializer.Write(true);
				serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(i));
			}
			serializer.Write(false);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			var version = deserializer.ReadVersion(3);
			_File = deserializer.ReadObject<VUri>();
			_Graph = deserializer.ReadObject<VString>();
			_Flags = deserializer.ReadObject<VInt32>();
			// Version 1 streams lack this flag and get false; streams older than version 3 lack
			// graphIndex and get 0.
			_OptimizeTextureChannels = version >= 2 ? deserializer.ReadObject<VBoolean>() : new VBoolean(BGroup.A, this, false);
			graphIndex = version >= 3 ? deserializer.ReadInt32() : 0;
			var temp = new List<object>();
			while (deserializer.ReadBoolean())
				temp.Add(deserializer.ReadObject());
			// The tags are parked as late data under "CM" and only turned into properties in
			// OnDeserialization.
			deserializer.AddLateData(this, "CM", temp);
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			List<object> temp;
			if (((IDeserializer)sender).TryGetLateData(this, "CM", out temp))
				foreach (VDynamicPropertyDescriptor.SerialisationTag i in temp)
					Properties.Add(i.Create());
			Runlevels.Register(this);
			// Makes the next validation pass false as the first UpdateDynamicProperties argument,
			// then the flag is reset.
			deserialized = true;

			// Setting lastFile here stops the first validation after loading from treating the
			// file as changed and pruning the restored properties.
			lastFile = File;
			ShowStallWarning(this);

		}
		/// <summary>
		/// Warns once per site. In design mode it also offers a dialog linking to the manual page
		/// named by the type's HelpWiki attribute. Any exception from the dialog path is swallowed.
		/// </summary>
		internal static void ShowStallWarning(VComponent node)
		{
			if (node.Site.SubstanceWarningShown)
				return;
			node.Site.SubstanceWarningShown = true;
			Zalrafen.Kernel.VLog.Warning(node, WarnText, VPopup.Never);
			if (VRenderer.DesignMode)
			{
				// build custom popup with link to user manual
				try
				{
					if (!VDoNotShowAgainDialog.CanShowIgnorableMessage(WarnText)) return;

					var lHelpInfo = MetaDataManager.GetHelpInfo(node.GetType(), false);
					if (lHelpInfo != null)
					{


						HelpWikiAttribute lHWA = null;
						foreach (var lHelpInfoAttribute in lHelpInfo.HelpAttributes)
						{
							if (lHelpInfoAttribute is HelpWikiAttribute)
							{
								lHWA = lHelpInfoAttribute as HelpWikiAttribute;
								break;
							}
						}

						if (lHWA != null)
						{

							var lHurl = UserManual.Instance.GetUri(lHWA.Wiki);
							VLog.ShowIgnorableDialogWithURLButton(WarnText, node.Name, VLevel.Warning, false, "Click here to open Documentation", lHurl.AbsolutePath);
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}
		#endregion

		#region Validation / RenderPhase

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
				try
				{
					// Syncs graphIndex with the Graph name against the current resource before
					// requesting a new one. For example, with Graphs ["a","b"] and Graph "b",
					// graphIndex becomes 1; an unmatched name keeps the old index.
					for (int i = 0; i < (resource?.Graphs?.Count ?? 0); i++)
						if (resource.Graphs[i] == Graph)
							graphIndex = i;
					// Passing the current resource lets the manager reuse or replace it; a null
					// File clears the resource.
					resource = (File != null)
						? renderer.ResourceManager.GetResource(this, resource, Substance.SubstanceRG.SINGLETON, new Substance.SubstancePS() {
							FileURI = File,
							GraphIndex = graphIndex,
							TexFlags = this.Flags,
							CoalesceChannels = OptimizeTextureChannels
						}) as Substance.VResSubstance
						: null;
					string graphName = "";
					var graphs = resource?.Graphs;
					if (graphs != null)
					{
						// Keeps the index in range for a new archive: an index of 3 against 2
						// graphs becomes 1.
						graphIndex = Math.Min(graphIndex, graphs.Count - 1);
						graphName = graphs[graphIndex];
					}
					_Graph.SetValue(graphName);
					_Graph.Hidden = graphName == "";
				} catch (Exception e)
				{
					// After a failure the resource is disposed and set to null, so the steps below
					// and SetOutputs see no resource.
					VLog.Error(this, $"Failed to load substance archive {File}", e, VPopup.DesignOnly);
					resource?.Dispose();
					resource = null;
				}
				
				// When the file changes, a null file drops all dynamic properties. Otherwise only
				// unbound inputs go, so outputs and bound inputs survive a file swap.
				if (File != lastFile)
				{
					// remove old dynamic properties
					if (File == null)
					{ 
						// remove all dynamic properties
						foreach (var prop in Properties.OfType<VDynamicPropertyDescriptor>().ToList())
							Properties.Remove(prop);
					} else
					{
						// remove unbound inputs. New inputs are added in Substance.VResSubstance.UpdateDynamicProperties
						foreach (var prop in Properties.OfType<VDynamicPropertyDescriptor>().Where(
							pd => !(pd.IsOutput || pd.Property.IsBound)).ToList())
							Properties.Remove(prop);
					}
				}
				lastFile = File;
				resource?.UpdateDynamicProperties(this, !deserialized, true);
				deserialized = false;

				// Schedules one OnAfterValidation call and drops the old mapping so SetOutputs
				// rebuilds it.
				needAfterValidation = 1;
				Substance.VResSubstance.DisposeMapping(this, ref mapping);
				Global.GLOBALBRIDGE?.RefreshPropertyEditor(this, false);
			}

			// resource might have been switched by looking at the GetResource return value, so it can be null
			if ((resource?.SetOutputs(this, renderer, ref mapping) ?? 0UL) != 0UL)
			{
				// A nonzero result from SetOutputs adds group a to the returned groups and
				// schedules another after-validation call.
				groups |= BGroup.a;
				needAfterValidation = 1;
			}
			return groups;
		}

		/// <summary>
		/// Graph gets the graph names, any other property gets the resource's enum names, and an
		/// empty array is returned when there is no resource.
		/// </summary>
		string[] IStringEnum.GetNames(string property)
		{
			return
				  (property == nameof(Graph) ? resource?.Graphs?.ToArray() :
				  resource?.GetEnumNames(property))
				  ?? new string[0];
		}

		#endregion
		
		#region IRunlevel Members

		/// <summary>
		/// The node reacts only to the Resource runlevel; OnInit invalidates group B, and OnExit
		/// returns false.
		/// </summary>
		Runlevel IRunlevel.Filter { get { return Runlevel.Resource; } }
		RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Normal; } }
		void IRunlevel.OnInit(Runlevel level)
		{
			Invalidate(BGroup.B);
		}
		bool IRunlevel.OnExit(Runlevel level)
		{ return false; }

		#endregion
		/// <summary>
		/// Only the "Substance" category is ordered, and no category starts collapsed.
		/// </summary>
		static readonly string[] sortedCats = { "Substance" };
		static readonly string[] defaultCollapsed = { };
		bool IManagedCategories.CanSort { get { return true; } }
		string[] IManagedCategories.GetSortedCats() { return sortedCats; }
		string[] IManagedCategories.GetDefaultCollapsed() { return defaultCollapsed; }

		/// <summary>
		/// Falls back to the class icon until the resource supplies one.
		/// </summary>
		Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return resource?.Icon ?? classIconProvider.GetClassIcon(GetType(), 0);
		}
		
		Uri[] IUriLoader.GetURIs(UriManager uriManager, object context)
		{
			if (File != null)
				return new Uri[] { File };
			return new Uri[0];
		}

		/// <summary>
		/// In test mode nothing changes, and the result is false only when File is bound. Otherwise
		/// the new URI is stored, File's group is invalidated and true is returned.
		/// </summary>
		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			if (!test)
			{
				_File.SetValue(newUri);
				Invalidate(_File.BGroup);
			}
			else if (_File.IsBound)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Forces the resource to rebuild, then invalidates group A so validation requests it
		/// again.
		/// </summary>
		void IUriUpdate.Reload() { resource?.ForceRecreation();  Invalidate(BGroup.A); }

		void IRenderPhaseNotification.NotifyBeforePhase(RenderPhase phase, int index) { }
		/// <summary>
		/// Decrements once per finished Validation phase, so each scheduling yields one
		/// OnAfterValidation call.
		/// </summary>
		void IRenderPhaseNotification.NotifyAfterPhase(RenderPhase phase, int index)
		{
			if (needAfterValidation > 0 && phase == RenderPhase.Validation)
			{
				resource?.OnAfterValidation(this);
				needAfterValidation--;
			} 
		}
		#region Private Variables
		internal const string WarnText = "Substance Loader/Material nodes can cause Renderer stalls.\n" +
			"Please read the according node documentation for more details!";
		Uri lastFile = null;
		bool deserialized = false;
		int needAfterValidation = 0;
		object mapping; 
		Zalrafen.ImageProc.Substance.VResSubstance resource;
		#endregion

		/// <summary>
		/// Atomically sets the counter to 1 only when it is 0, leaving any pending value intact.
		/// </summary>
		void ISubstanceNode.NeedAfterValidation()
		{
			Interlocked.CompareExchange(ref needAfterValidation, 1, 0);
		}
	}
}
