/*
 * Defines the option set for a geometry import, a persisted record of GUIDs that tie scene nodes
 * to an import run, and a message type for problems found while importing. ImportRunBase gathers
 * those messages without duplicates, and ImportIssue.CopyToLog later sends them to the log. The
 * base class also finds nodes and property groups from an earlier run by their custom tags. Tag 2
 * must hold the run GUID and tag 3 the node or group GUID. For nodes, tag 4 can optionally hold an
 * index.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Zalrafen.Basics
{
	using Kernel;
	using Kernel.CModel;
	using Kernel.IO;
	using Kernel.Gfx;
	using Kernel.Layers;

	internal class GeoImportPara
	{
		public Uri SourceFile { get; set; }
		public string FormatHint { get; set; }
		public string BaseName { get; set; }
		public bool CreateNodes { get; set; }
		public GeometryImportBase.TextureCoordFlip FlipUV { get; set; }
		public GeometryImportBase.BoundingBoxAlignmentX XAlignment { get; set; }
		public GeometryImportBase.BoundingBoxAlignmentY YAlignment { get; set; }
		public GeometryImportBase.BoundingBoxAlignmentZ ZAlignment { get; set; }
		public bool PreserveOffset { get; set; }
		public bool ImportMaterials { get; set; }
		public bool ImportAnimations { get; set; }
		public bool ImportAnimationRigs { get; set; }
		public bool ImportCameras { get; set; }
		public bool ImportLights { get; set; }
		public bool SingleAnimationNode { get; set; }
		public float AnimationSpeed { get; set; }
		public bool MergeAnimationSlices { get; set; }
		public string SubDirectory { get; set; }
		public GeometryImportBase.SubsetOrder SortSubsetsBy { get; set; }
		public bool UpdateNodes { get; set; }
		public bool DeleteNodes { get; set; }
		public bool BakeTransformations { get; set; }
		public bool OptimizeMergeSubsets { get; set; }
		public bool OptimizeMergeTransformations { get; set; }
		public bool OptimizeCleanAnimations { get; set; }
		public bool OptimizeMergeAnimationRigs { get; set; }
		public IEnumerable<VComponent> NodesToUpdate { get; set; }
		public bool OptimizeMergeMaterials { get; set; }

		public GeometryImportBase.NormalsProcessing ProcessNormals { get; set; }
		public GeometryImportBase.WindingOrderProcessing FlipWindingOrder { get; set; }
		public float ScaleFactor { get; set; }
		public bool RepairWindingOrder { get; set; }
		public bool InvertAlpha { get; set; }

		public bool UseGeoProvider { get; set; }
		public bool UseMtrlProvider { get; set; }
	}

	/// <summary>
	/// The stream is laid out as a version byte, the run GUID, key/GUID pairs ended by a null, then
	/// the scale and animation GUIDs.
	/// </summary>
	public class ImportRunData : IVSerializable
	{
		public Dictionary<string, Guid> nodeGuids;
		public Guid importRunGuid;
		public Guid scaleNodeGuid;
		public Guid animNodeGuid;

		public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			serializer.WriteVersion<byte>(3);
			serializer.Write(importRunGuid);
			if (nodeGuids != null)
			{
				foreach (KeyValuePair<string, Guid> kvp in nodeGuids)
				{
					serializer.Write(kvp.Key);
					serializer.Write(kvp.Value);
				}
			}
			// The null marks the end of the pairs and is written even when nodeGuids is null. The
			// reader stops at the first null string.
			serializer.WriteNull();
			serializer.Write(scaleNodeGuid);
			serializer.Write(animNodeGuid);
		}

		public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			// The version that was read decides which trailing fields exist. Version 1 data has
			// neither the scale nor the animation GUID, and version 2 data lacks the animation
			// GUID; a missing field is set to Guid.Empty.
			byte v = deserializer.ReadVersion<byte>(3);
			importRunGuid = (Guid)deserializer.ReadObject();
			string key;
			// A null first key leaves nodeGuids null, so a dictionary saved empty comes back as
			// null rather than empty.
			if ((key = deserializer.ReadString()) != null)
				nodeGuids = new Dictionary<string, Guid>();
			else
				nodeGuids = null;
			while (key != null)
			{
				nodeGuids[key] = (Guid)deserializer.ReadObject();
				key = deserializer.ReadString();
			}
			scaleNodeGuid = v >= 2 ? (Guid)deserializer.ReadObject() : Guid.Empty;
			animNodeGuid = v >= 3 ? (Guid)deserializer.ReadObject() : Guid.Empty;
		}
	}

	internal class ImportIssue
	{
		public ImportIssueSeverity Severity { get; private set; }
		public string Message { get; private set; }
		public Exception Exception { get; private set; }

		internal static ImportIssue Debug(string message)
		{
			return new ImportIssue { Severity = ImportIssueSeverity.Debug, Message = message };
		}
		internal static ImportIssue Info(string message)
		{
			return new ImportIssue { Severity = ImportIssueSeverity.Info, Message = message };
		}
		internal static ImportIssue Warning(string message, Exception exception = null)
		{
			return new ImportIssue { Severity = ImportIssueSeverity.Warning, Message = message, Exception = exception };
		}
		internal static ImportIssue Error(string message, Exception exception = null)
		{
			return new ImportIssue { Severity = ImportIssueSeverity.Error, Message = message, Exception = exception };
		}

		/// <summary>
		/// Two issues are equal when severity and message match and their exceptions are both null
		/// or Exception.Equals holds. Exception does not override Equals, so that test is reference
		/// identity.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is ImportIssue other &&
				other.Severity == Severity &&
				other.Message == Message)
			{
				if (Exception != null)
					return Exception.Equals(other.Exception);
				else
					return other.Exception == null;
			}
			else
				return false;
		}

		/// <summary>
		/// This uses the same fields as Equals, so equal issues hash alike. For example, severity
		/// value 1, message hash 7 and no exception give 1 + 70 = 71.
		/// </summary>
		public override int GetHashCode()
		{
			int result = (int)Severity;
			if (Message != null)
				result += 10 * Message.GetHashCode();
			if (Exception != null)
				result += 100 * Exception.GetHashCode();
			return result;
		}

		/// <summary>
		/// The exception's message is appended after ": ". Only errors can pop up, at most once and
		/// only when doErrorPopup is set. Warnings never pop up, and an unknown severity is logged
		/// as Info.
		/// </summary>
		public static void CopyToLog(IEnumerable<ImportIssue> issues, IVComponent component, bool doErrorPopup)
		{
			foreach (ImportIssue issue in issues)
			{
				string message = issue.Message + (issue.Exception == null ? "" : ": " + issue.Exception.Message);

				switch (issue.Severity)
				{
					case ImportIssueSeverity.Debug: VLog.Debug(component, message); break;
					case ImportIssueSeverity.Error: VLog.Error(component, message, doErrorPopup ? VPopup.Once : VPopup.Never); break;
					case ImportIssueSeverity.Info: VLog.Info(component, message); break;
					case ImportIssueSeverity.Warning: VLog.Warning(component, message, VPopup.Never); break;
					default: VLog.Info(component, message); break;
				}
			}
		}
	}

	internal class ImportRunBase<ParaType> where ParaType : class
	{
		#region convenient error and version reporting
		private List<ImportIssue> issues = new List<ImportIssue>();
		public IEnumerable<ImportIssue> Issues => issues;
		/// <summary>
		/// A linear scan using ImportIssue.Equals, so each added issue costs one pass over the
		/// list.
		/// </summary>
		private bool IssueFiled(ImportIssue issue)
			=> issues.FindIndex(cIssue => cIssue.Equals(issue)) != -1;

		private void AddUnique(ImportIssue issue)
		{
			if (!IssueFiled(issue)) issues.Add(issue);
		}

		/// <summary>
		/// The message is built with string.Format before the duplicate check. A problem reported
		/// repeatedly with the same text and the same exception instance is therefore filed once.
		/// </summary>
		protected void Error(string format, params object[] args)
			=> AddUnique(ImportIssue.Error(string.Format(format, args)));

		protected void Error(Exception ex, string format, params object[] args)
			=> AddUnique(ImportIssue.Error(string.Format(format, args), ex));

		protected void Warning(string format, params object[] args)
			=> AddUnique(ImportIssue.Warning(string.Format(format, args)));

		protected void Warning(Exception ex, string format, params object[] args)
			=> AddUnique(ImportIssue.Warning(string.Format(format, args), ex));

		protected void Info(string format, params object[] args)
			=> AddUnique(ImportIssue.Info(string.Format(format, args)));

		protected void Debug(string format, params object[] args)
			=> AddUnique(ImportIssue.Debug(string.Format(format, args)));
		#endregion

		protected Guid importRunGuid, scaleNodeGuid, animNodeGuid;
		protected ParaType para;
		protected VRenderer renderer;

		protected VSingleLinkable rootLinkable;

		/// <summary>
		/// Collects components whose tag 2 equals importRunGuid and tag 3 equals nodeGuid. When
		/// index is 0 or more, tag 4 must also equal it. If nodeSet is given, only that set is
		/// checked and rootNode is not used. Otherwise the tagged linkables under rootNode are
		/// searched, along with the plain components beside it.
		/// </summary>
		protected List<VComponent> FindImportedNodesByGuid(IEnumerable<VComponent> nodeSet, VLinkable rootNode, Guid nodeGuid, int index = -1)
		{
			List<VComponent> result = new List<VComponent>();

			void _ProcessCandidate(VComponent c)
			{
				var oI = c[2];
				if (oI != null && (Guid)oI == importRunGuid)
				{
					var oN = c[3];
					if (oN != null && (Guid)oN == nodeGuid)
						if (index < 0 ? true : index.Equals(c[4]))
							result.Add(c);
				}
			}

			if (nodeSet != null)
				foreach (VComponent c in nodeSet)
					_ProcessCandidate(c);
			else
			{
				VLinkableExtensions.ProcessTaggedVLinkables(rootNode, n => _ProcessCandidate(n));

				// process all non linkables at the level of the root node that might be used as well
				foreach (object o in rootNode.Parent.Components)
					if (o is VComponent c && !(c is VLinkable))
						_ProcessCandidate(c);
			}
			return result;
		}

		/// <summary>
		/// Same search, keeping only results of type T.
		/// </summary>
		protected List<T> FindImportedNodesByGuid<T>(IEnumerable<VComponent> nodeSet, VLinkable rootNode, Guid nodeGuid, int index = -1) where T : VLinkable
		{
			return FindImportedNodesByGuid(nodeSet, rootNode, nodeGuid, index).OfType<T>().ToList();
		}

		/// <summary>
		/// Checks every property of each node and returns the first PropertyGroup of type T whose
		/// tags 2 and 3 match the run and pgGuid. It returns null when none matches.
		/// </summary>
		protected T FindImportedPropertyGroupByID<T>(IEnumerable<VComponent> nodes, Guid pgGuid) where T : PropertyGroup
		{
			T result;
			foreach (var cNode in nodes)
			{
				foreach (System.ComponentModel.PropertyDescriptor cProperty in cNode.Properties)
				{
					if ((result = cProperty.GetValue(cNode) as T) != null)
					{
						var tags = (ICustomTags)result;
						if (importRunGuid.Equals(tags[2]) && pgGuid.Equals(tags[3]))
							return result;
					}
				}
			}
			return default(T);
		}

		/// <summary>
		/// Same lookup as above, over the components of a container.
		/// </summary>
		protected T FindImportedPropertyGroupByID<T>(IVContainer container, Guid pgGuid) where T : PropertyGroup
		{
			T result;
			foreach (VComponent cNode in container.Components)
			{
				foreach (System.ComponentModel.PropertyDescriptor cProperty in cNode.Properties)
				{
					if ((result = cProperty.GetValue(cNode) as T) != null)
					{
						var tags = (ICustomTags)result;
						if (importRunGuid.Equals(tags[2]) && pgGuid.Equals(tags[3]))
							return result;
					}
				}
			}
			return default(T);
		}

		/// <summary>
		/// Returns the first group matching predicate. If there is none and doCreate is true, it
		/// adds a new T, which is not checked against predicate. With doCreate false the result can
		/// be null.
		/// </summary>
		protected static T GetOrCreate<T, TT>(IGroupPropertyList<TT> M, Predicate<T> predicate, bool doCreate = true)
			where T : TT
			where TT : PropertyGroup
		{
			T retVal = M.Get<T>(predicate);
			if ((retVal == null) & doCreate)
				retVal = M.Add<T>();
			return retVal;
		}
	}
}
