/*
 * Collects messages from registered readers and hands them to subscribers through events. Purge
 * drains every reader until Receive returns null; without the cache each message is dispatched at
 * once, and with it each is queued by time tag so that PurgeCache releases the entries that are
 * due. Dispatch raises Message for the top-level message, then walks it recursively, raising
 * Element/ElementEx for elements and Bundle for bundles and their contents. The reader list is
 * guarded by a lock on the dispatcher, and the queue by a lock on itself.
 */
using System;
using System.Collections;

namespace Zalrafen.OSC
{
	// ==========================================================


	public class OscDispatcher
	{
										/// <summary>
										/// Fixed at construction; true routes received messages
										/// through the time-ordered queue.
										/// </summary>
										private bool				enableCache;

		public event OscMessagetHandler Message;
		public event OscBundleHandler	 Bundle;
		public event OscElementHandler	 Element;
		public event OscElementHandlerEx ElementEx;


		// ----------------------------------------------------------
		public OscDispatcher()
			: this (false)
		{
		}


		private ArrayList				readers = new ArrayList ();
		/// <summary>
		/// Maps time tags to {message, reader} pairs, smallest key first.
		/// </summary>
		private SortedList				cache = new SortedList (new ArrivalOrder ());

		// ----------------------------------------------------------
		/// <summary>
		/// Orders the cache by key; equal keys count as later, so they keep their arrival order
		/// instead of being refused by SortedList.Add.
		/// </summary>
		private class ArrivalOrder : IComparer
		{
			public int Compare (object x, object y)
			{
				int c = ((ulong) x).CompareTo ((ulong) y);
				// Never answering 0 keeps SortedList from rejecting a duplicate key, so two plain
				// messages both keyed 1 are both kept.
				return ((c != 0) ? c : -1);
			}
		}

		// ----------------------------------------------------------
		public OscDispatcher (bool enableCache)
		{
			this.enableCache = enableCache;
		}


		// ----------------------------------------------------------
		public void AddNetReader (NetReader netReader)
		{
			if (netReader == null)
				throw new ArgumentNullException ("netReader");

			lock (this)
			{
				if (readers.Contains (netReader) == false)
					readers.Add (netReader);
			}
		}


		// ----------------------------------------------------------
		public void RemoveNetReader (NetReader netReader)
		{
			if (netReader == null)
				return;

			lock (this)
			{
				readers.Remove (netReader);
			}
		}



		// ----------------------------------------------------------
		public void Purge ()
		{
			try
			{
				if (readers.Count > 0)
				{
					OscMessage	message;

					lock (this)
					{
						foreach (NetReader reader in readers)
						{
							for ( ; ; )
							{
								message = reader.Receive ();

								if (enableCache == true)
								{
									lock (cache)
									{
										if (message == null)
											break;

										// Bundles are keyed by their time tag; other messages use
										// key 1, which sorts ahead of larger tags.
										if (message is OscBundle)
											cache.Add (
													((OscBundle) message).TimeTag,
													new object[] { message, reader });
										else
											cache.Add (
													(ulong) 1,
													new object[] { message, reader });
										}
								}
								else
								{
									if (message == null)
										break;

									OnDispatch (message, reader);
								}
							}
						}

					}
				}

				// Runs even with no readers, so bundles queued earlier are released once they are
				// due.
				if (enableCache == true)
					PurgeCache ();

			}
			catch (Exception ex)
			{
				// Handler exceptions are wrapped too; anything dispatched before the failure stays
				// dispatched.
				throw new OscException ("Error purging and dispatching OSC messages: " + ex.Message, ex);
			}
		}


		// ----------------------------------------------------------
		protected virtual DateTime GetDateTime()
		{
			return (DateTime.Now);
		}

		// ----------------------------------------------------------
		private void PurgeCache()
		{
			lock (cache)
			{
				DateTime	now = GetDateTime ();
				object[]	objs;
				OscMessage	message = null;
				NetReader	reader = null;
				DateTime	dateTime;

				while (cache.Count > 0)
				{
					objs		= (object[]) cache.GetByIndex (0);
					message		= (OscMessage) objs[0];
					reader		= (NetReader) objs[1];
					dateTime	= DateTime.MinValue;

					if (message is OscBundle)
						dateTime = ((OscBundle) message).DateTime;
					
					// Non-bundles keep MinValue and go out at once; the first future bundle stops
					// the pass, leaving it and everything behind it for a later Purge.
					if (dateTime != DateTime.MinValue && dateTime > now)
						break;

					// Removed before dispatch, so a throwing handler does not leave the entry to
					// be delivered again.
					cache.RemoveAt (0);
					OnDispatch (message, reader);
				}
			}
		}


		// ----------------------------------------------------------
		public void ClearCache()
		{
			lock (cache)
			{
				cache.Clear ();
			}
		}


		// ----------------------------------------------------------
		private void OnDispatch (OscMessage msg, NetReader reader)
		{
			if (msg == null)
				return;

			if (Message != null)
				Message (this, msg, reader);

			OnDispatch2 (msg, reader);
		}


		// ----------------------------------------------------------
		private void OnDispatch2 (OscMessage msg, NetReader reader)
		{
			if (msg == null)
				return;

			if (msg is OscElement)
			{
				if (Element != null)
					Element (this, (OscElement) msg);

				if (ElementEx != null)
					ElementEx (this, (OscElement) msg, reader);
			}

			if (msg is OscBundle)
			{
				if (Bundle != null)
					Bundle (this, (OscBundle) msg);

				// Nested bundles are walked depth-first with the same reader.
				foreach (OscMessage m in ((OscBundle) msg).Elements)
					OnDispatch2 (m, reader);
			}
		}

	} //..end of class OscDispatcher



}//.. end namespace
