/*
 * Routes binding-removal notifications either straight to the channel or, inside a DeferredRemoval
 * scope, into a list that is replayed when the scope is disposed. One static lock is held for the
 * whole scope, so notifications from other threads wait until it ends.
 */
using System;
using System.Collections.Generic;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Animation
{
	public static class AnimationChannelRemover
	{
		private static Object lockObject = new object();

		/// <summary>
		/// The caller must dispose the returned token on this same thread, because Dispose releases
		/// the monitor entered here.
		/// </summary>
		public static IDisposable DeferredRemoval(bool keep)
		{
			System.Threading.Monitor.Enter(lockObject);
			currentToken = new Token(keep);
			return currentToken;
		}

		class Token : IDisposable
		{
			private bool keep;

			public List<(ChannelBase channel, VBinding binding)> Removals = new List<(ChannelBase channel, VBinding binding)>();

			public Token(bool keep)
			{
				this.keep = keep;
			}
			public void Dispose()
			{
				try
				{
					foreach (var b in Removals)
					{
						// With keep set, KeepChannel is true only during each replayed call, and
						// finally resets it even if that call throws.
						if (keep)
						{
							b.channel.KeepChannel = true;
						}

						try
						{
							b.channel.OnBindingRemoved(b.binding);
						}
						catch (Exception)
						{
						}
						finally
						{
							if (keep)
							{
								b.channel.KeepChannel = false;
							}
						}

					}
				}
				finally
				{
					this.Removals.Clear();
					currentToken = null;
					System.Threading.Monitor.Exit(lockObject);
				}
			}
		}

		private static Token currentToken = null;
		public static void OnBindingRemoved(ChannelBase channel, VBinding binding)
		{
			// Monitor is reentrant, so the thread holding a deferred scope gets through and
			// queues, while other threads block.
			lock (lockObject)
			{
				Token t = currentToken; // make local copy
				if (t != null)
					t.Removals.Add((channel, binding));
				else
					channel.OnBindingRemoved(binding);
			}
		}
	}
}
