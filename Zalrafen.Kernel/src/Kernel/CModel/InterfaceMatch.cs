using System.Collections.Generic;
using System.Linq;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// Helper class that helps to find matching interface members on a given container port
	/// </summary>
	public class InterfaceMatch
	{
		IMember atMember, forMember, connectedTo;
		
		/// <summary>
		/// The container port interface member which can be bound
		/// </summary>
		public IMember AtMember { get { return atMember; } }
		
		/// <summary>
		/// The member that is to be bound at the container port interface member
		/// </summary>
		public IMember ForMember { get { return forMember; } }

		/// <summary>
		/// The member the container port interface member is currently connected to
		/// </summary>
		public IMember ConnectedTo { get { return connectedTo; } }

		/// <summary>
		/// Returns true if ForMember is already connected with the AtMember
		/// </summary>
		public bool AlreadyConnected { get { return forMember == connectedTo; } }

		/// <summary>
		/// Constructs an InterfaceMatch
		/// </summary>
		/// <param name="atMember"></param>
		/// <param name="forMember"></param>
		public InterfaceMatch(IMember atMember, IMember forMember, IMember connectedTo)
		{
			this.atMember = atMember;
			this.forMember = forMember;
			this.connectedTo = connectedTo;
		}

		/// <summary>
		/// Finds possible matching container interface members at a given container for a given member
		/// </summary>
		/// <param name="atContainer">The container where the connection is to be made</param>
		/// <param name="forMember">The member we are connecting with the searched interface member</param>
		/// <param name="name">Name of the interface member to look for, or NULL to look for any matching member</param>
		public static InterfaceMatch[] FindPossibleMatch(IVComponent atContainer, IMember forMember, string name)
		{
			List<InterfaceMatch> found = new List<InterfaceMatch>(); 

			IVComponent searchcontainer = atContainer;
			// Members of a module main container, of its direct children, or of a root main
			// animation are matched against the scene's port instead of the container passed in.
			if (forMember.Owner is VModuleMainContainer || forMember.Owner.Parent is VModuleMainContainer
				|| (forMember.Owner.Parent == null && forMember.Owner is Zalrafen.Kernel.Animation.Animation && ((Animation.Animation)forMember.Owner).IsMainAnimation))
			{
				var scene = forMember.Owner.Site as VScene;
				if (scene != null)
				{
					// If the port is not an IVComponent, searchcontainer becomes null and no
					// matches are returned.
					searchcontainer = scene.SceneHandle.Port as IVComponent;

					if (forMember.Owner.Parent is VModuleMainContainer)
					{
					    // For children of the main container, an exposed method or event is
					    // matched through the member it exposes.
					    if (forMember is VMethod && ((VMethod)forMember).Exposing != null)
						    forMember = ((VMethod)forMember).Exposing;
					    else if (forMember is VEvent && ((VEvent)forMember).Exposing != null)
						    forMember = ((VEvent)forMember).Exposing;
					}
				}
			}

			if (searchcontainer != null)
			{
				// This check comes after forMember.Owner has already been dereferenced above, so a
				// null member or owner fails earlier.
				if (forMember != null && forMember.Owner != null)
				{
					// MEMBER TYPE
					var memberType = forMember.GetPotentialInterfaceMemberType(atContainer as IVContainer);

					if (memberType == VInterfaceMemberType.Method)
					{
						foreach (VMethod method in searchcontainer.Methods)
						{
							if (method is IInterfaceMember)
							{
								var iMethod = (IInterfaceMember)method;

								if (name == null)
								{
									// Without a name, a slot matches if it is free or already
									// connected to this same member, so repeated calls find the
									// existing binding again.
									if (iMethod.InterfaceMemberStatus == VInterfaceMemberStatus.Disconnected
										|| (iMethod.InterfaceMemberStatus == VInterfaceMemberStatus.Connected && forMember == iMethod.ConnectedTo))
									{
										found.Add(new InterfaceMatch(iMethod, forMember, iMethod.ConnectedTo));
									}
									else if (method is VPortInterfaceMethod && ((VPortInterfaceMethod)method).ConnectedTo == forMember)
									{
										// bound back direction:
										found.Add(new InterfaceMatch(iMethod, forMember, ((VPortInterfaceMethod)method).ConnectedTo));
									}
								}
								else
								{
									// With a name, only a free slot with exactly that name
									// matches; a slot already bound to this member is not
									// returned.
									if(iMethod.Name == name && iMethod.InterfaceMemberStatus == VInterfaceMemberStatus.Disconnected)
										found.Add(new InterfaceMatch(iMethod, forMember, iMethod.ConnectedTo));
								}
							}
						}
					}
					else if (memberType == VInterfaceMemberType.Event)
					{
						foreach (VEvent evt in searchcontainer.Events)
						{
							if (evt is IInterfaceMember)
							{
								var iEvt = (IInterfaceMember)evt;

								if (name == null)
								{
									if (iEvt.InterfaceMemberStatus == VInterfaceMemberStatus.Disconnected
										|| (iEvt.InterfaceMemberStatus == VInterfaceMemberStatus.Connected && forMember == iEvt.ConnectedTo))
									{
										found.Add(new InterfaceMatch(iEvt, forMember, iEvt.ConnectedTo));
									}
								}
								else
								{
									if (iEvt.Name == name && iEvt.InterfaceMemberStatus == VInterfaceMemberStatus.Disconnected)
										found.Add(new InterfaceMatch(iEvt, forMember, iEvt.ConnectedTo));
								}
							}
						}
					}
					else if (memberType != VInterfaceMemberType.None)
					{
						foreach (System.ComponentModel.PropertyDescriptor pd in searchcontainer.Properties)
						{
							if (pd is VPropertyDescriptor)
							{
								var prop = ((VPropertyDescriptor)pd).VProperty;

								if (prop.InterfaceMemberType == memberType)
								{
									// Properties must also match the sub type, which is the value
									// type, not just the input or output direction.
									if (prop.InterfaceMemberSubType == forMember.PotentialInterfaceMemberSubType)
									{
										if (name == null)
										{
											if (prop.InterfaceMemberStatus == VInterfaceMemberStatus.Disconnected
												|| (prop.InterfaceMemberStatus == VInterfaceMemberStatus.Connected && forMember == prop.ConnectedTo))
											{
												found.Add(new InterfaceMatch(prop, forMember, prop.ConnectedTo));
											}
											else if (pd is VPortInterfacePropertyDescriptor && ((VPortInterfacePropertyDescriptor)pd).Connection == forMember)
											{
												// bound back direction:
												found.Add(new InterfaceMatch(prop, forMember, ((VPortInterfacePropertyDescriptor)pd).Connection));
											}
										}
										else
										{
											if (prop.Name == name && prop.InterfaceMemberStatus == VInterfaceMemberStatus.Disconnected)
												found.Add(new InterfaceMatch(prop, forMember, prop.ConnectedTo));
										}
									}
								}
							}
						}
					}
				}
			}

			return found.ToArray();
		}

	}
}
