/*
 * Keeps a queue of registered surfaces for reuse. Add registers a surface once and queues it, Get
 * takes the oldest queued surface, and Put returns a surface to the back of the queue. All three
 * lock on the instance.
 */
using System;
using System.Collections;

namespace Zalrafen.Kernel.Sys.Matrox
{

	public class SurfaceChain
	{
		Hashtable   hash;
		ArrayList   list;

		public SurfaceChain() {
			hash = new Hashtable();
      list = new ArrayList();
		}

    public void Add(SurfaceBase surface) {
      lock (this) {
        if (surface == null) {
          throw new ArgumentNullException("surface");
        }

        if (hash.Contains(surface)) {
          return;
        }

        Entry entry = new Entry(surface);
        list.Add(entry);
        hash.Add(surface, entry);
      }
    }

    public SurfaceBase Get(int timeout)
    {
      lock (this)
      {
        if (list.Count == 0) {
          throw new InvalidOperationException("SurfaceChain is empty");
        }

        Entry entry = (Entry)(list[0]);
        // Only a surface that has been through Put and still has read or write activity is waited
        // on. A timeout of 0 waits without limit, and a timeout that runs out returns null with
        // the surface left queued. The wait happens while the lock is held.
        if (entry.Used && (entry.Surface.ReadCount != 0 || entry.Surface.WriteCount != 0 ))
        {
          if (timeout == 0) {
            if (!entry.Surface.ReadCompletionEvent.WaitOne())
              return null;
          }
          else if (!entry.Surface.ReadCompletionEvent.WaitOne(timeout, false)) {
            return null;
          }
        }
        list.RemoveAt(0);
        entry.Surface.Flush();
        return entry.Surface;
      }
    }

    public void Put(SurfaceBase surface) {
      lock (this) {
        if (surface == null) {
          throw new ArgumentNullException("surface");
        }

        Entry entry = (Entry)(hash[surface]);
        if (entry == null) { return; }
        // Unregistered or already queued surfaces are ignored, so a surface is never queued twice.
        if (list.Contains(entry)) { return; }

        list.Add(entry);
        entry.Used = true;
      }
    }

		private class Entry 
		{
      public SurfaceBase Surface;
			public bool Used;

			public Entry(SurfaceBase surface) { Surface = surface; }
		}
	}
}
