using System;
using System.Collections.Generic;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using System.Collections;
using SlimDX;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Anchors act as dynamic parents for mapping-elements.
	/// The whole tracking and IOPU stuff is the task of the anchor(s).
	/// Different anchor-implementations have to implement this interface
	/// to provide a main matrix and SampleBlocked/SampleActive events.
	/// </summary>
	public interface IWorldAnchor : ISwitchableControllerInterface
	{
		/// <summary>
		/// Each anchor provides an enumerator for all its anchors
		/// </summary>
		IEnumerable<IAnchorData> AnchorData { get; }
	}

	/// <summary>
	/// Defines an interface for anchor receivers that provide a parent matrix via 
	/// Anchor namenodes and a blocked / inactive state, based on the tracker status.
	/// </summary>
	public interface IAnchorData
	{
		/// <summary>
		/// Provides a direct reference to the corresponding anchor component
		/// </summary>
		IWorldAnchor WorldAnchor { get; }

		/// <summary>
		/// Indicates whether the anchor data is active
		/// </summary>
		bool Blocked { get; }

		/// <summary>
		/// Indicates whether the anchor data is rtracked or not
		/// </summary>
		bool Inactive { get; }

		/// <summary>
		/// Tracking data for computing new mapping parameters
		/// </summary>
		Matrix Matrix { get; }

	}

	/// <summary>
	/// Allows an ArrayComponent to add and remove dynamic subcomponents to/from its owned array
	/// </summary>
	public interface IArrayCVImplementer
	{
		/// <summary>
		/// Needs to create count additional subcomponents
		/// </summary>
		/// <param name="count"></param>
		void AddArrayComponent(int count);

		/// <summary>
		/// Needs to remove the count last subcomponents
		/// </summary>
		/// <param name="count"></param>
		void RemoveArrayComponent(int count);
	}

	/// <summary>
	/// Provides an eyepoint used at design time
	/// </summary>
	public interface IDesignEyepoint
	{
		/// <summary>Gets the design eyepoint, or null if not available</summary>
		Matrix44A? GetDesignEyepoint();
	}

	/// <summary>
	/// Defines an importer that can be run offline to update nodes
	/// </summary>
	public interface IOfflineImporter
	{
		/// <summary>Gets the identifier of the import run</summary>
		Guid ImporterRunGuid { get; }

		/// <summary>Indicates whether the importer can update</summary>
		bool CanUpdate { get; }

		/// <summary>
		/// Runs the import, optionally only for the given nodes
		/// </summary>
		/// <param name="nodesToUpdate"></param>
		void DoImportRun(IEnumerable<VComponent> nodesToUpdate = null);
	}

	/// <summary>
	/// basically just marks a node as operational on a property without
	/// having assigned the property, which is desirable in some weird cases.
	/// </summary>
	public interface IProviderNode
	{
		/// <summary>Gets the SourceProperty of the ProviderNode, or null if not available</summary>
		VProperty SourceProperty { get; }

		/// <summary>Gets the Output Property (must not be null for ProviderNodes)</summary>
		VProperty OutputProperty { get; }
	}

	/// <summary>
	/// Defines an interface for components that can have a resource reference
	/// </summary>
	public interface IReferencePG
	{
		/// <summary>
		/// Gets the "Ref" VProperty of the resource monitoring controller
		/// </summary>
		VProperty RefProperty { get; }
	}
}
