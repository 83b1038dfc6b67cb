/*
 * Tracks a global runlevel and notifies registered objects as it moves between levels. Runlevels
 * are stepped by doubling and halving, and each object's Filter flags select the levels it reacts
 * to. Objects are held through weak references, pruned of collected targets and ordered by
 * Priority before each transition. Register and UnRegister replay the init or exit calls that a
 * late arrival or an early departure would otherwise miss. WaitForZero is a separate counter that
 * lets a caller block until every Inc has been matched by a Dec.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Counts outstanding holds and lets a caller block until the count drops back to zero.
    /// </summary>
    public class WaitForZero
    {
        private int Counter;
        public void Inc()
        {
            lock (this)
            {
                Interlocked.Increment( ref Counter );
            }
        }
        public void Dec()
        {
            int res = Interlocked.Decrement( ref Counter );
            if (res == 0)
            {
                Waiter.Set();
            }
        }
        /// <summary>
        /// Returns at once if the count is already zero; otherwise it wakes on the signal from Dec
        /// or rechecks every 10 ms.
        /// </summary>
        public void Wait()
        {
            while (Counter != 0)
            {
                Waiter.WaitOne( 10 );
            }
        }
        private EventWaitHandle Waiter = new EventWaitHandle( false, EventResetMode.AutoReset );
    }

    public static class Runlevels
    {
        static private Runlevel        Level   = Runlevel.Initial;
        static private bool            NeedSort= false;
        static private readonly List<WeakReference>
                                        Objects = new List<WeakReference>();
        static private void Sort()
        {
            lock( Objects )
            {
                // Entries whose target has been collected are removed, and any removal forces a
                // re-sort.
                if (Objects.RemoveAll( x => (x != null ? x.Target as IRunlevel : null) == null ) > 0)
                {
                    NeedSort = true;
                }
                if (NeedSort)
                {
                    // Sorts ascending, so objects with a lower Priority value are notified first.
                    Objects.Sort( (x,y) => (x.Target as IRunlevel).Priority.CompareTo( (y.Target as IRunlevel).Priority ) );
                    NeedSort = false;
                }
            }
        }


        static private Runlevel Inc( Runlevel l )
        {
            // Doubles the level, so a level with value 4 becomes 8; zero maps to Initial.
            return l == 0 ? Runlevel.Initial : (Runlevel) (((int)l) * 2);
        }
        static private Runlevel Dec( Runlevel l )
        {
            // Integer halving, so 8 becomes 4.
            return (Runlevel) (((int)l) / 2);
        }
        static public void EnterRunlevel( Runlevel l )
        {
            SetRunlevel( l );
        }
        static public void LeaveRunlevel( Runlevel l )
        {
            // Sets the level just below l, so l and every higher level are exited.
            SetRunlevel( Dec(l) );
        }

        static public Runlevel GetRunlevel()
        {
            return Level;
        }

        static private bool locked = false;

        // Device locks (0 means unlocked)
        static public WaitForZero VDeviceLock = new WaitForZero();

        [Localizable(false)]
        static public void SetRunlevel( Runlevel newLevel )
        {
            Sort();
            locked = true;

            List<WeakReference> old;
            lock( Objects )
            {
                // Works on a snapshot, so callbacks that register or unregister objects don't
                // change the list being iterated.
                old = Objects.ToList();
            }

            while( newLevel > Level )
            {
                Level = Inc( Level );
                VLog.Info( "Runlevels", string.Format( "enter runlevel {0}", Level ) );

                // A zero result from the engine throws, leaving Level at the newly entered value.
                if (Engine.EngineApi.OnInitRunlevel( (int)Level ) == 0) throw new Exception();

			    foreach (WeakReference i in old)
                {
                    IRunlevel item = i.Target as IRunlevel;
                    if (item != null)
				    {
					    if ((item.Filter & Level) != 0)
					    {
                            // Failures are swallowed so that one object cannot block notification
                            // of the rest.
                            try
                            {
                                item.OnInit( Level );
                            }
                            catch
                            {
                            }
					    }
				    }   
			    }
            }

            while( newLevel < Level )
            {
                VLog.Info( "Runlevels", string.Format( "leave runlevel {0}", Level ) );

                List<WeakReference> remove = new List<WeakReference>();
			    foreach (WeakReference i in old)
			    {
                    IRunlevel item = i.Target as IRunlevel;
					if (item != null)
					{
						if ((item.Filter & Level) != 0)
						{
                            try
                            {
                                // An object whose OnExit returns true is dropped from both the
                                // registry and the snapshot, so lower levels no longer notify it.
                                if (item.OnExit( Level ))
                                {
                                    remove.Add( i );
                                }
                            }
                            catch
                            {
                            }
						}
					}   
			    }

                // Remove all removed items
                lock (Objects)
                {
                    foreach (var r in remove)
                    {
                        Objects.Remove( r );
                        old.Remove( r );
                    }
                }
                
                // The engine is told after all objects have exited this level, and before Level is
                // halved.
                Engine.EngineApi.OnExitRunlevel( (int)Level );
                Level = Dec( Level );
            }

            locked = false;
        }

        static public void Register( IRunlevel o )
        {
            lock (Objects)
            {
                Objects.Add( new WeakReference( o ) );
            }
            NeedSort = true;

            // Replays OnInit for every matching level from Initial up to the current level, in
            // doubling order.
            for (int level=(int)Runlevel.Initial; level<=(int)Level; level*=2)
            {
                Runlevel rl = (Runlevel) level;
                if ((o.Filter & rl) != 0) o.OnInit( rl );
            }
        }

        static public void UnRegister( IRunlevel o )
        {
            lock (Objects)
            {
                // Matches on reference equality of the target.
                WeakReference found = Objects.Find( x => x.Target == o );
                Objects.Remove( found );
            }
            NeedSort = true;

            // Replays OnExit from the current level down to Initial, the reverse of Register.
            for (int level=(int)Level; level>=(int)Runlevel.Initial; level/=2)
            {
                Runlevel rl = (Runlevel) level;
                if ((o.Filter & rl) != 0) o.OnExit( rl );
            }
        }
    }
}
