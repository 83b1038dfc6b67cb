using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.IO;
namespace Zalrafen.Kernel
{
    /// <summary>
    /// Stores the data necessary to write a line in the DebugLog
    /// </summary>
    public struct DebugLogItem
    {
        /// <summary>
        /// This is the format to use while writing
        /// </summary>
        public string Format;
        /// <summary>
        /// These are the actual values inserted at the placeholders
        /// </summary>
        public object[] Entries;
        /// <summary>
        /// Constructs a new DebugLogItem
        /// </summary>
        /// <param name="format">The format template to use while writing</param>
        /// <param name="entries">The actual values</param>
        public DebugLogItem(string format,params object[] entries)
        {
            Format = format;
            Entries = entries;
        }
        /// <summary>
        /// formats the text of this LogItem
        /// </summary>
        public override string ToString()
        {
            // Without a format or an entries array the struct's type name is returned instead of a
            // line.
            if (Format == null || Format.Length <= 0 || Entries == null)
                return base.ToString();
            try
            {
                return string.Format(Format, Entries);
            }
            catch
            {
                // A format that does not match its entries yields a marker line, so one bad call
                // never stops the writer loop.
                return "<BAD FORMAT>";
            }
        }
    }
    /// <summary>
    /// Class writing a queue of <see cref="DebugLogItem"/> Elements to a file
    /// </summary>
    public static class DebugLogWriter
    {
        private static bool enabled = false;
        private static System.IO.TextWriter output;
        private static System.IO.Stream LastFileOutputStream;
        /// <summary>
        /// Nullable items let null serve as the stop signal for Process; real entries always have a
        /// value.
        /// </summary>
        private static BlockingCollection<DebugLogItem?> items = new BlockingCollection<DebugLogItem?>();
        private static object lockobject= new object();
        private static Task processTask;
        /// <summary>
        /// Initializes and starts the output system
        /// </summary>
        /// <param name="logPath">The path and filename of the logfile to write</param>
        /// <param name="append">If true the output will be appended to an existing logfile</param>
        /// <param name="maxLogSize">The maximum size the logfile should be, when surpassed the start of the file is truncated to try and achieve half the maximum size</param>
        public static void Init(string logPath, bool append,long maxLogSize)
        {
            // A second Init while running is ignored; Dispose must run first before a new path or
            // mode applies.
            if (enabled) return;

            if (LastFileOutputStream != null)
            {
                LastFileOutputStream.Close();
            }
            LastFileOutputStream = null;
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(logPath)))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath));
            Exception retEx = null;
            // Trimming only happens in append mode; in create mode the file is emptied anyway.
            // With maxLogSize 10 MB, a 12 MB file keeps roughly its last 5 MB.
            if (append && File.Exists(logPath) && maxLogSize > 0 && new FileInfo(logPath).Length > maxLogSize)
            {
                //truncate the logfile
                try
                {
                    TruncateLogfile(logPath, maxLogSize / 2);
                }
                catch (Exception ex)
                {
                    // A failed trim is swallowed and logging starts on the untrimmed file.
                    retEx = ex;
                }
            }
            // FileShare.Read lets the log be opened for reading while this process keeps writing.
            LastFileOutputStream = System.IO.File.Open(logPath, append?System.IO.FileMode.Append:System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
            output = new StreamWriter(LastFileOutputStream);
            // A fresh collection per Init, so a null stop marker left from an earlier Dispose
            // cannot end the new loop.
            items = new BlockingCollection<DebugLogItem?>();
            processTask = Task.Factory.StartNew(() => Process(), TaskCreationOptions.LongRunning);
            enabled = true;
        }
        static void TruncateLogfile(string fName,long keepMax)
        {
            // The copy sits next to the log with only its extension changed, so it is created in
            // the same directory.
            string tmpFile = Path.ChangeExtension(fName, "__bak__");
            
            using (StreamReader reader = File.OpenText(fName))
            {
                
                // Seeks back keepMax bytes from the end; this requires the file to be larger than
                // keepMax, which Init ensures by trimming only above twice that size.
                reader.BaseStream.Seek(-keepMax, SeekOrigin.End);
                // The first partial line is dropped so the kept part starts on a whole line.
                reader.ReadLine(); // sometimes we start reading in the middle of a line
                
                
                using (StreamWriter writer = File.CreateText(tmpFile))
                {
                    string line = reader.ReadLine();

                    while (line != null)
                    {
                        writer.WriteLine(line);
                        line = reader.ReadLine();
                    }
                }
            }

            // The original is deleted before the move because File.Move does not overwrite an
            // existing target.
            File.Delete(fName);
            File.Move(tmpFile, fName);
        }
        /// <summary>
        /// Queues a new item as task to be written
        /// </summary>
        public static void Enqueue(DebugLogItem? logItem)
        {
            if (enabled && logItem.HasValue)
                items.Add(logItem);
        }
        /// <summary>
        /// Queues a new item as task to be written
        /// </summary>
        /// <param name="format">the format template</param>
        /// <param name="entries">the entries for the template</param>
        public static void Enqueue(string format, params object[] entries)
        {
            if (enabled)
                items.Add(new DebugLogItem(format, entries));
        }
        /// <summary>
        /// Writes to the logfile directly (mainly for use around crashes)
        /// </summary>
        public static void ForceWrite(DebugLogItem? item)
        {
            if (!item.HasValue) return;
            // Shares the lock with Process, so a forced line is never interleaved with a queued
            // one.
            lock (lockobject)
            {
                if (output != null)
                {
                    output.WriteLine(item.ToString());
                    output.Flush();
                }
            }
        }
        static void Process()
        {
            while (true)
            {
                DebugLogItem? item;
                // Waits at most 10 ms per try and then loops again.
                if (items.TryTake(out item, 10))
                {
                    try
                    {
                        // Null is the stop marker added by Dispose; items queued before it are
                        // written first.
                        if (!item.HasValue) break;
                        lock (lockobject)
                        {
                            if (output != null)
                            {
                                output.WriteLine(item.ToString());
                                output.Flush();
                            }
                        }

                    }
                    catch
                    {
                    }
                }
            }            
        }

        /// <summary>
        /// Shuts down the output system
        /// </summary>
        public static void Dispose()
        {
            // Cleared first, so Enqueue stops adding items behind the stop marker.
            enabled = false;
            try
            {
                items.Add(null);
                processTask?.Wait(1000); //timeout if something got stuck
                processTask?.Dispose();
            }
            catch
            {

            }
            if (LastFileOutputStream != null)
            {
                // Closed even if the writer did not stop within a second; output keeps its
                // reference, so a later ForceWrite would throw into the caller.
                LastFileOutputStream.Close();
            }
        }
    }
}
