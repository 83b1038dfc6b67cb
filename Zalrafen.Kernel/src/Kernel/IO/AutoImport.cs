/*
 * Watches one directory, without subdirectories, for *.vza archives and imports each through
 * Persistence.ReadArchive, answering every overwrite query with yes-to-all. File events and import
 * passes share the toImport table and serialize on a lock over this instance. The constructor runs
 * one pass at once; only with a timer do further passes follow every three seconds. The first pass
 * adds the archives already in the directory. A file is deleted once its import returns non-null;
 * otherwise it stays in the table for the next pass.
 */
using System;
using System.Collections;


namespace Zalrafen.Kernel.IO
{
  //***************************************************************************
  public class AutoImport : System.IO.FileSystemWatcher
  {
    UriManager uriManager;
    /// <summary>
    /// Keys are full paths of pending archives; passes read only the keys, so the stored values are
    /// never used.
    /// </summary>
    Hashtable toImport = new Hashtable();
    System.Timers.Timer timer;
    /// <summary>
    /// True until the first pass has listed the files already in the directory.
    /// </summary>
    bool first;

    public AutoImport( UriManager uriManager, string path, bool withTimer ) 
      : base( path, "*.vza" )
    {
      this.uriManager = uriManager;
      first = true;
      BeginInit();

      this.IncludeSubdirectories = false;
      this.EnableRaisingEvents = true;
      NotifyFilter = System.IO.NotifyFilters.FileName |
      System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime;
      Created += new System.IO.FileSystemEventHandler( AutoImport_Created );
      Renamed += new System.IO.RenamedEventHandler( AutoImport_Renamed );
      Deleted += new System.IO.FileSystemEventHandler( AutoImport_Deleted );

      EndInit();

      if( withTimer )
      {
        // Runs before the timer exists, so this pass does not toggle it.
        timer_Elapsed( this, null );

        timer = new System.Timers.Timer( 3000 );
        timer.BeginInit();
        timer.Elapsed += new System.Timers.ElapsedEventHandler( timer_Elapsed );
        timer.AutoReset = true;
        timer.Enabled = true;
        timer.EndInit();
      }
      else
        timer_Elapsed( this, null );
    }

    //*************************************************************************
    protected override void Dispose(bool disposing)
    {
      // Clearing the field makes a pass that is still running skip re-enabling the timer.
      if( timer != null )
        timer.Dispose();

      timer = null;

      base.Dispose (disposing);
    }

    //*************************************************************************
    void AutoImport_Created( object sender, System.IO.FileSystemEventArgs e )
    {
      lock( this )
        toImport[ e.FullPath ] = e.ChangeType;
    }

    //*************************************************************************
    void AutoImport_Renamed( object sender, System.IO.RenamedEventArgs e )
    {
      lock( this )
      {
        toImport.Remove( e.OldFullPath );
        // The new path is queued even when the old name was never queued.
        toImport[ e.FullPath ] = e.FullPath;
      }
    }

    //*************************************************************************
    void AutoImport_Deleted( object sender, System.IO.FileSystemEventArgs e )
    {
      lock( this )
        toImport.Remove( e.FullPath );
    }

    //*************************************************************************
    private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      lock( this )
      {
        try
        {
          if( first )
          {
            first = false;

            // Goes through the Created handler; its nested lock on this instance is reentrant on
            // the same thread.
            foreach( string file in System.IO.Directory.GetFiles( Path, Filter ) )
             AutoImport_Created(this, new System.IO.FileSystemEventArgs( 
               System.IO.WatcherChangeTypes.Created, 
               System.IO.Path.GetDirectoryName( file ),
               System.IO.Path.GetFileName( file ) ) ); 
          }

          // Returns before the timer is disabled, so an empty pass leaves it running.
          if( toImport.Count == 0 ) return;
          // Paused while importing, so further Elapsed events do not pile up waiting on the lock.
          if( timer != null )
            timer.Enabled = false;

          // Successful files are collected here because removing keys while enumerating the
          // Hashtable would throw.
          ArrayList del = new ArrayList();

          foreach( string file in toImport.Keys )
          {
            VLog.Info( SR.AutoImport_Module, String.Format( SR.AutoImport_Importing, file ) , VPopup.Never );
            try
            {
              // With FileShare.None, a file still open elsewhere fails to open; the error is
              // logged and the path stays queued for a later pass.
              using( System.IO.FileStream str = System.IO.File.Open( 
                       file, System.IO.FileMode.Open, 
                       System.IO.FileAccess.Read, System.IO.FileShare.None ) )
              {
                object col = Persistence.ReadArchive( 
                 str, uriManager, true, 
                 null, null , 
                 new EventHandler( this.AutoAnswerOverwriteQeury ) );

                if( col != null )
                  del.Add( file );
              }
            }
            catch( Exception ex )
            {
              VLog.Error( SR.AutoImport_Module, String.Format( SR.AutoImport_Import_failed, file ) , ex , VPopup.Never );
            }
          }

          if( del.Count > 0 )
          {
            foreach( string file in del )
            {
              // The entry is dropped even if the delete below fails, so that file is not imported
              // again unless a new event queues it.
              toImport.Remove( file );
              try
              {
                System.IO.File.Delete( file );
              }
              catch( Exception ex )
              {
                VLog.Error( SR.AutoImport_Module, String.Format( SR.AutoImport_failed_to_delete, file ), ex, VPopup.Never );
              }
            }
          }

          if( timer != null )
            timer.Enabled = true;
        }
        catch( Exception ex )
        {
          VLog.Error( SR.AutoImport_Module, SR.AutoImport_unexpected_error , ex , VPopup.Never );
        }
      }
    }

    //*************************************************************************
    internal void AutoAnswerOverwriteQeury( object sender, EventArgs e )
    {
      // Queries of any other type are left unanswered.
      OverwriteUserQueryEventArgs args = e as OverwriteUserQueryEventArgs;
      if( args == null) return;

      // Yes with All overwrites existing items for this query and every later one in the same
      // import.
      args.Yes = true;
      args.All = true;
    }
  }
}
