/*
 * Runs a batch-wise movie test. Init reads a reference table of lines in the form
 * name|extension|size|error code and copies it into a working list. Each Next call records the
 * error codes read from the CodeNNN inputs for the previous batch, then writes the next batch of
 * file names to the MovieNNN outputs. The finish step writes a result table (whole, or batch by
 * batch when LogImmediatly is set) and counts entries whose result differs from the reference. The
 * Control methods and ValidateComponent2 share the batch cursor fields (movieIndex, mptf,
 * lastMptf, allMoviesDone), so Init must run before Next does any work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Video;
using Zalrafen.Kernel.Gfx;
using System.IO;

#pragma warning disable 0618

namespace Zalrafen.Video
{
    /// <summary>
    /// Input slot i (CodeNNN) carries the error code reported for the movie shown in output slot i
    /// (MovieNNN); both lists are kept the same length.
    /// </summary>
    [CustomVerbs("Zalrafen.Designer.Wizards.MovieTestCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [Zalrafen.Kernel.MetaData]
    public class MovieTester : VComponent, IManagedCategories
    {
        #region VisionModule implementation

        #region Properties and Methods

        /// <summary>
        /// Format for input property names; index 7 gives "Code007".
        /// </summary>
        private static string InFormat = "Code{0:000}";

        private static string InCategory = "Error Codes";

        /// <summary>
        /// Format for output property names; index 7 gives "Movie007".
        /// </summary>
        private static string OutFormat = "Movie{0:000}";

        private static string OutCategory = "Movie Files";

        /// <summary>
        /// Used both as the number of input/output slot pairs created by the constructor and as the
        /// default batch size.
        /// </summary>
        private const int NUM_DEFAULT_VALUES = 20;

        #region Methods

        /// <summary>
        /// Category order that GetSortedCats hands to the property grid.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = new string[] {
            "Config",
            "Control",
            InCategory,
            "State",
            OutCategory
        };

        /// <summary>
        /// Invokable method objects for Init, Next, Reset and Finish; they are serialized along
        /// with the properties.
        /// </summary>
        private VStaticMethod _Init;

        private VStaticMethod _Next;

        private VStaticMethod _Reset;

        private VStaticMethod _Finish;

        /// <summary>
        /// Groups A to D are treated as inputs; ValidateComponent2 maps C and D onto the output
        /// group a.
        /// </summary>
        protected override BGroup InputGroups => (BGroup.A | BGroup.B | BGroup.C | BGroup.D);

        #endregion

        #region Property Instances

        /// <summary>
        /// Hold the slot arrays between Deserialize and OnDeserialization, where they are turned
        /// back into lists and property descriptors and then cleared.
        /// </summary>
        private VInt32[] _deser_any_object_IN;

        private VString[] _deser_any_object_OUT;


        /// <summary>
        /// Parallel lists: inProperties[i] and outProperties[i] form one slot pair, and AddMovie
        /// and RemoveMovie change both together.
        /// </summary>
        private List<VInt32> inProperties;

        private List<VString> outProperties;

        /// <summary>
        /// OffsetControlled and StartOffset are the only config values created in group D, which
        /// ValidateComponent2 uses to jump the cursor.
        /// </summary>
        protected VBoolean _OffsetControlled;

        protected VBoolean _CreateReferenceTable;

        protected VBoolean _LogImmediatly;

        protected VInt32 _MoviesPerTestFrame;

        protected VInt32 _StartOffset;

        protected VString _ReferenceTablePath;

        protected VString _ResultTablePath;

        /// <summary>
        /// Output-group state: FailOnInit is set by a failed table read and only cleared by Reset;
        /// Initialized gates Next; Finished keeps FinishTest from running twice.
        /// </summary>
        private VBoolean _FailOnInit;

        private VBoolean _Initialized;

        private VBoolean _Finished;

        protected VInt32 _FoundMovies;

        protected VInt32 _TestedMovies;

        protected VInt32 _ResultDiff;

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the config values, the four method objects, the state outputs and
        /// NUM_DEFAULT_VALUES slot pairs; each pair is also added to Properties as a dynamic
        /// descriptor so it shows under its category.
        /// </summary>
        public MovieTester(VSite site, string name)
            : base(site, name)
        {
            // Instantiate config properties
            _OffsetControlled = new VBoolean(BGroup.D, this, false);
            _CreateReferenceTable = new VBoolean(BGroup.A, this, false);
            _LogImmediatly = new VBoolean(BGroup.A, this, false);
            _MoviesPerTestFrame = new VInt32(BGroup.A, this, NUM_DEFAULT_VALUES);
            _StartOffset = new VInt32(BGroup.D, this, 0);
            _ReferenceTablePath = new VString(BGroup.A, this, string.Empty);
            _ResultTablePath = new VString(BGroup.A, this, string.Empty);

            // Create methods
            _Init = new VStaticMethod(BGroup.A, this, "Init", "Init");
            _Next = new VStaticMethod(BGroup.A, this, "Next", "Next");
            _Reset = new VStaticMethod(BGroup.A, this, "Reset", "Reset");
            _Finish = new VStaticMethod(BGroup.A, this, "Finish", "Finish");

            // Instantiate Properties
            _FailOnInit = new VBoolean(BGroup.a, this, false);
            _Initialized = new VBoolean(BGroup.a, this, false);
            _Finished = new VBoolean(BGroup.a, this, false);
            _FoundMovies = new VInt32(BGroup.a, this, 0);
            _TestedMovies = new VInt32(BGroup.a, this, 0);
            _ResultDiff = new VInt32(BGroup.a, this, 0);

            // Allocate all known AV error codes
            inProperties = new List<VInt32>();
            outProperties = new List<VString>();
            // Inputs are created in group B and marked true in the descriptor; outputs are created
            // in the output group a.
            for (int idx = 0; idx < NUM_DEFAULT_VALUES; ++idx)
            {
                VInt32 p1 = new VInt32(BGroup.B, this, 0);
                var pd1 = new VDynamicPropertyDescriptor(String.Format(InFormat, idx), InCategory, true, p1, typeof(int));
                inProperties.Add(p1);
                Properties.Add(pd1);
            }
            // Allocate all output properties
            for (int idx = 0; idx < NUM_DEFAULT_VALUES; ++idx)
            {
                VString p0 = new VString(BGroup.a, this, "");
                var pd0 = new VDynamicPropertyDescriptor(String.Format(OutFormat, idx), OutCategory, false, p0, typeof(string));
                outProperties.Add(p0);
                Properties.Add(pd0);
            }
        }

        #endregion

        #region Serialize/Deserialize

        /// <summary>
        /// The write order here must match the read order in Deserialize exactly, as the reader
        /// takes objects positionally.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 is written here and expected by Deserialize.
            serializer.WriteVersion(1);

            serializer.Write(_OffsetControlled);
            serializer.Write(_CreateReferenceTable);
            serializer.Write(_LogImmediatly);
            serializer.Write(_MoviesPerTestFrame);
            serializer.Write(_StartOffset);
            serializer.Write(_ReferenceTablePath);
            serializer.Write(_ResultTablePath);

            serializer.Write(_Init);
            serializer.Write(_Next);
            serializer.Write(_Reset);
            serializer.Write(_Finish);

            serializer.Write(_FailOnInit);
            serializer.Write(_Initialized);
            serializer.Write(_Finished);
            serializer.Write(_TestedMovies);
            serializer.Write(_ResultDiff);
            serializer.Write(_FoundMovies);

            // The slot lists are written as arrays, so their current count (after AddMovie or
            // RemoveMovie) is preserved.
            serializer.Write(inProperties.ToArray());
            serializer.Write(outProperties.ToArray());
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // The returned version is not used further.
            byte version = deserializer.ReadVersion(1);

            _OffsetControlled = (VBoolean)deserializer.ReadObject();
            _CreateReferenceTable = (VBoolean)deserializer.ReadObject();
            _LogImmediatly = (VBoolean)deserializer.ReadObject();
            _MoviesPerTestFrame = (VInt32)deserializer.ReadObject();
            _StartOffset = (VInt32)deserializer.ReadObject();
            _ReferenceTablePath = (VString)deserializer.ReadObject();
            _ResultTablePath = (VString)deserializer.ReadObject();

            _Init = (VStaticMethod)deserializer.ReadObject();
            _Next = (VStaticMethod)deserializer.ReadObject();
            _Reset = (VStaticMethod)deserializer.ReadObject();
            _Finish = (VStaticMethod)deserializer.ReadObject();

            _FailOnInit = (VBoolean)deserializer.ReadObject();
            _Initialized = (VBoolean)deserializer.ReadObject();
            _Finished = (VBoolean)deserializer.ReadObject();
            _TestedMovies = (VInt32)deserializer.ReadObject();
            _ResultDiff = (VInt32)deserializer.ReadObject();
            _FoundMovies = (VInt32)deserializer.ReadObject();

            // Kept aside until OnDeserialization, when the descriptors can be registered.
            _deser_any_object_IN = (VInt32[])deserializer.ReadObject();
            _deser_any_object_OUT = (VString[])deserializer.ReadObject();
        }

        /// <summary>
        /// Recreates the slot lists and their descriptors from the stored arrays, naming them by
        /// index again, so slot i is named Code/Movie with i in three digits.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            if (_deser_any_object_IN != null)
            {
                inProperties = new List<VInt32>();
                for (int idx = 0; idx < _deser_any_object_IN.Length; ++idx)
                {
                    var pd = new VDynamicPropertyDescriptor(String.Format(InFormat, idx), InCategory, true, _deser_any_object_IN[idx], typeof(int));
                    inProperties.Add(_deser_any_object_IN[idx]);
                    Properties.Add(pd);
                }
                _deser_any_object_IN = null;
            }

            if (_deser_any_object_OUT != null)
            {
                outProperties = new List<VString>();
                for (int idx = 0; idx < _deser_any_object_OUT.Length; ++idx)
                {
                    var pd = new VDynamicPropertyDescriptor(String.Format(OutFormat, idx), OutCategory, false, _deser_any_object_OUT[idx], typeof(string));
                    outProperties.Add(_deser_any_object_OUT[idx]);
                    Properties.Add(pd);
                }
                _deser_any_object_OUT = null;
            }

            // The movie tables are not serialized, so a loaded component must run Init again
            // before Next does anything.
            _Initialized.SetValue(false);
        }

        /// <summary>
        /// Add property for new movie
        /// </summary>
        public void AddMovie()
        {
            // The new pair takes index Count, so with 20 pairs it becomes Code020 and Movie020.
            const string errStrFormat = "Code{0:000}";
            const string errCatStr = "Error Codes";

            // Add VInt32 property
            int propIdx = inProperties.Count; // also the error offset
            VInt32 prop = new VInt32(BGroup.A, this, 0);
            var vpd = new VDynamicPropertyDescriptor(String.Format(errStrFormat, propIdx), errCatStr, true, prop, typeof(int));

            inProperties.Add(prop);
            Properties.Add(vpd);

            // Add VString property
            VString propS = new VString(BGroup.A, this, "");
            vpd = new VDynamicPropertyDescriptor(String.Format(OutFormat, propIdx), OutCategory, false, propS, typeof(string));

            outProperties.Add(propS);
            Properties.Add(vpd);

            Invalidate(BGroup.A);
        }

        /// <summary>
        /// Remove property of last movie
        /// </summary>
        public void RemoveMovie()
        {
            // At least one slot pair is always kept; the last input and the last output are
            // removed together to keep the lists parallel.
            int idx = inProperties.Count;
            if (idx > 1)
            {
                VInt32 prop = inProperties[idx - 1];
                VComponent.SaveRemoveProperty(Properties, prop.PropertyDescriptor);
                prop.Dispose();
                inProperties.RemoveAt(idx - 1);
                Invalidate(BGroup.A);
                VString propS = outProperties[idx - 1];
                VComponent.SaveRemoveProperty(Properties, propS.PropertyDescriptor);
                propS.Dispose();
                outProperties.RemoveAt(idx - 1);
            }
        }

        #endregion

        #region Config

        const string ConfigCategory = "Config";
        const string StateCategory = "State";
        const string ControlCategory = "Control";

        [VCategoryAttribute(ConfigCategory)]
        [DefaultValue(false)]
        public bool OffsetControlled
        {
            get { return _OffsetControlled.Value; }
            set { _OffsetControlled.SetValue(value); }
        }

        [VCategory("Config")]
        [DefaultValue(false)]
        public bool CreateReferenceTable
        {
            get { return _CreateReferenceTable.Value; }
            set { _CreateReferenceTable.SetValue(value); }
        }

        [VCategory("Config")]
        [DefaultValue(false)]
        public bool LogImmediatly
        {
            get { return _LogImmediatly.Value; }
            set { _LogImmediatly.SetValue(value); }
        }

        /// <summary>
        /// Number of movies per test frame
        /// </summary>
        [VCategory("Config")]
        [DefaultValue(NUM_DEFAULT_VALUES)]
        [MinMax(0, 4095)]
        public int MoviesPerTestFrame
        {
            // Batch size; Next compares each computed batch against this value to detect the last
            // batch.
            get { return _MoviesPerTestFrame.Value; }
            set { _MoviesPerTestFrame.SetValue(value); }
        }

        /// <summary>
        /// Movie index offset start
        /// </summary>
        [VCategory("Config")]
        [DefaultValue(0)]
        [MinMax(0)]
        public int StartOffset
        {
            get { return _StartOffset.Value; }
            set { _StartOffset.SetValue(value); }
        }

        /// <summary>
        /// Path of reference table with movies infos
        /// </summary>
        [VCategory("Config")]
        [DefaultValue("")]
        public string ReferenceTablePath
        {
            get { return _ReferenceTablePath.Value; }
            set { _ReferenceTablePath.SetValue(value); }
        }

        /// <summary>
        /// Path of result table with movies infos
        /// </summary>
        [VCategory("Config")]
        [DefaultValue("")]
        public string ResultTablePath
        {
            get { return _ResultTablePath.Value; }
            set { _ResultTablePath.SetValue(value); }
        }

        #endregion // Config

        #region Control

        /// <summary>
        /// Init method instance VStaticMethod
        /// </summary>
        [VCategory(ControlCategory)]
        void Init(object sender, EventArgs e)
        {
            // Clears the cursor and output counters before loading, so a failed load leaves them
            // at zero.
            movieIndex = 0;
            allMoviesDone = false;
            lastMptf = 0;

            // Reset output
            _Finished.SetValue(false);
            _TestedMovies.SetValue(0);
            _ResultDiff.SetValue(0);

            // Load reference movie info table
            ReadTable();

            // ReadTable sets FailOnInit on any read or parse error, in which case the component
            // stays uninitialized.
            if (!_FailOnInit.Value)
            {
                // Create list for movie status
                movInfosNew = new List<MovieInfo>();
                // Copy movie info from reference table
                foreach (MovieInfo mi in movInfos)
                {
                    // Entries are copied so that result codes written into movInfosNew leave the
                    // reference list unchanged for EvaluateTest.
                    movInfosNew.Add(new MovieInfo(mi));
                }

                // The cursor starts at StartOffset; the first batch then begins at that index.
                movieIndex = _StartOffset.Value;
                _FoundMovies.SetValue(movInfos.Count);
                _Initialized.SetValue(true);
                VLog.Info(this, "Initialization SUCCEEDED!", VPopup.Never);
            }

            Invalidate(BGroup.C);
        }

        /// <summary>
        /// movInfos is the reference table, movInfosNew the working copy that receives tested
        /// codes; movieIndex is the index of the next movie to hand out, and allMoviesDone marks
        /// that the last batch has been handed out.
        /// </summary>
        List<MovieInfo> movInfos;
        List<MovieInfo> movInfosNew;
        int movieIndex;
        bool allMoviesDone;

        /// <summary>
        /// Next method instance VStaticMethod
        /// </summary>
        [VCategory(ControlCategory)]
        void Next(object sender, EventArgs e)
        {
            // Does nothing after a failed Init, before Init, or once the test has finished.
            if (!this.Finished    // Failure or already finished
                && !this.FailOnInit
                && this.Initialized)
            {
                // movieIndex is the count handed out so far; with a batch size of 20, the third
                // call reports 40.
                _TestedMovies.SetValue(movieIndex);
                if (allMoviesDone)
                {
                    // Finish the test
                    FinishTest();
                }
                else
                {
                    // Must run before mptf is recalculated below, because LogMovieStatus reads
                    // mptf as the size of the batch just tested.
                    if (movieIndex > 0)
                    {
                        // Only create log if start index is not ZERO
                        LogMovieStatus();
                    }

                    // Calculate file range
                    mptf = _MoviesPerTestFrame.Value;
                    // Clamps the last batch: with 45 movies, size 20 and movieIndex 40, mptf
                    // becomes 5.
                    if ((movInfos.Count - movieIndex) < mptf)
                    {
                        mptf = movInfos.Count - movieIndex;
                    }
                    lastMptf = mptf;

                    // Create tester log
                    string mLog = SR.E20404;
                    // An index past the table end throws here and is only logged.
                    try
                    {
                        for (int idx = 0; idx < mptf; ++idx)
                        {
                            mLog += string.Format("\n[{0:0000}] {1}",
                                movieIndex + idx, movInfos[movieIndex + idx].Filename);
                        }
                        VLog.Info(this, mLog, VPopup.Never);
                    }
                    catch (System.Exception ex)
                    {
                        VLog.Error(this, ex.Message, VPopup.Never);
                    }

                    // Only the first mptf slots are written; remaining slots keep their earlier
                    // values, and a DoNotRead movie leaves its slot unchanged while the cursor
                    // still advances.
                    int cnt = outProperties.Count;
                    for (int idx = 0; idx < cnt; ++idx)
                    {
                        if (mptf > idx)
                        {
                            if (DoLoad(movieIndex))
                            {
                                outProperties[idx].SetValue(movInfos[movieIndex].Filename);
                            }
                            ++movieIndex;
                        }
                    }

                    // A short batch marks the end, so the following Next call finishes the test.
                    // With 40 movies and size 20, the third call yields mptf 0, which sets the
                    // flag, and the fourth finishes.
                    if (mptf != this.MoviesPerTestFrame)
                    {
                        allMoviesDone = true;
                    }
                    else
                    {
                        Invalidate(BGroup.C);
                    }
                }
            }
        }

        /// <summary>
        /// Reset method instance VStaticMethod
        /// </summary>
        [VCategory(ControlCategory)]
        void Reset(object sender, EventArgs e)
        {
            // Stops the run and clears outputs and flags; the cursor and tables are left as they
            // are, and Init must be called again before Next works.
            allMoviesDone = true;
            int cnt = outProperties.Count;
            for (int idx = 0; idx < cnt; ++idx)
            {
                outProperties[idx].SetValue("");
            }
            _FoundMovies.SetValue(0);
            _TestedMovies.SetValue(0);
            _ResultDiff.SetValue(0);
            _Initialized.SetValue(false);
            _FailOnInit.SetValue(false);
            _Finished.SetValue(false);

            Invalidate(BGroup.C);
        }

        /// <summary>
        /// Finish method instance VStaticMethod
        /// </summary>
        [VCategory(ControlCategory)]
        void Finish(object sender, EventArgs e)
        {
            FinishTest();
        }

        #endregion // Control

        #region State

        [VCategory(StateCategory)]
        [VBindable(VBindableSupport.Source)]
        public bool FailOnInit
        {
            get { return _FailOnInit.Value; }
        }

        [VCategory(StateCategory)]
        [VBindable(VBindableSupport.Source)]
        public bool Initialized
        {
            get { return _Initialized.Value; }
        }

        [VCategory(StateCategory)]
        [VBindable(VBindableSupport.Source)]
        public bool Finished
        {
            get { return _Finished.Value; }
        }

        [VCategory(StateCategory)]
        [VBindable(VBindableSupport.Source)]
        public int FoundMovies
        {
            get { return _FoundMovies.Value; }
        }

        [VCategory(StateCategory)]
        [VBindable(VBindableSupport.Source)]
        public int TestedMovies
        {
            get { return _TestedMovies.Value; }
        }

        [VCategory(StateCategory)]
        [VBindable(VBindableSupport.Source)]
        public int ResultDiff
        {
            get { return _ResultDiff.Value; }
        }

        #endregion // State

        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // A change in group C or D is passed on to the output group a.
            if ((groups & BGroup.C) != 0)
                groups |= BGroup.a;

            if ((groups & BGroup.D) != 0)
            {
                // When offset control is on, the current batch is first recorded, then the cursor
                // jumps to StartOffset and the next batch is handed out.
                if (_OffsetControlled.Value)
                {
                    if (movieIndex > 0 && this.Initialized && !this.Finished)
                        LogMovieStatus();
                    // Zeroing lastMptf makes the LogMovieStatus call inside Next skip, so the
                    // batch just recorded is not recorded twice.
                    lastMptf = 0;
                    movieIndex = _StartOffset.Value;
                    Next(this, EventArgs.Empty);
                }
                groups |= BGroup.a;
            }

            return groups;
        }

        void ReadTable()
        {
            try
            {
                // The list is replaced before opening, so after an error it holds the lines parsed
                // before the failure.
                movInfos = new List<MovieInfo>();
                using (StreamReader sr = File.OpenText(ReferenceTablePath))
                {
                    string s = sr.ReadLine();
                    while (s != null)
                    {
                        MovieInfo mi = MovieInfo.Parse(s);
                        movInfos.Add(mi);
                        s = sr.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                // This flag blocks Init from completing and Next from running until Reset clears
                // it.
                _FailOnInit.SetValue(true);
                Invalidate(BGroup.C);
                VLog.Error(this, ex.Message, VPopup.Never);
            }
        }

        void WriteTable(List<MovieInfo> mis, string tablePath, int startIndex, int endIndex)
        {
            try
            {
                // Both indexes -1 means the whole list is written; otherwise lines from startIndex
                // up to but not including endIndex are written.
                if (endIndex < startIndex)
                    throw new ArgumentException("end index > start index");

                // A range starting above 0 appends to the file, while a range from 0 or the
                // whole-list mode overwrites it; errors are logged and not rethrown.
                bool bYetUnwritten = endIndex == -1;
                bool appendMode = endIndex > -1 && startIndex > 0;

                VLog.Info(this, string.Format("Writing MovieInfos[{0} - {1}] to {2}",
                    startIndex, endIndex, tablePath));

                using (StreamWriter sw = new StreamWriter(tablePath, appendMode))
                {
                    if (bYetUnwritten)
                    {
                        // Write all movie infos at once.
                        foreach (MovieInfo mi in mis)
                        {
                            // Same four-field layout that MovieInfo.Parse reads; the error code is
                            // written as its enum name.
                            sw.WriteLine(String.Format("{0}|{1}|{2}|{3}",
                                mi.Filename, mi.Extension, mi.Size, mi.ErrorCode));
                        }
                    }
                    else
                    {
                        for (int idx = startIndex; idx < endIndex; ++idx)
                        {
                            sw.WriteLine(String.Format("{0}|{1}|{2}|{3}",
                                mis[idx].Filename, mis[idx].Extension, mis[idx].Size, mis[idx].ErrorCode));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                VLog.Error(this, ex.Message, VPopup.Never);
            }
        }

        /// <summary>
        /// Size of the current batch and of the batch last handed out; LogMovieStatus uses both to
        /// find the slots to read back.
        /// </summary>
        int mptf;
        int lastMptf;

        int lastStartIndex = -1;

        void LogMovieStatus()
        {
            // The batch just handed out begins lastMptf entries before the cursor: cursor 40 and
            // lastMptf 20 give index 20.
            int startIdx = movieIndex - lastMptf;
            int idx = startIdx;
            if (movInfosNew != null && lastMptf > 0)
            {
                // Write error codes
                #region Fill new movie info table
                try
                {
                    int totalCnt = inProperties.Count;
                    for (int i = 0; i < totalCnt; ++i)
                    {
                        // Mirrors the output loop in Next, skipping the same DoNotRead entries so
                        // input slot i lines up with the movie shown in output slot i.
                        if (mptf > i)
                        {
                            if (DoLoad(idx))
                            {
                                // The raw integer from the input slot becomes the result code for
                                // that movie.
                                movInfosNew[idx].SetErrorCode((MovieInfo.AVError)inProperties[i].Value);
                            }
                            ++idx;
                        }
                    }
                    // Reports the index reached, e.g. 40/45 after the second batch of 20.
                    VLog.Info(this, string.Format("{0}/{1} MOVIES TESTED",
                        idx, movInfosNew.Count));
                }
                catch (Exception e)
                {
                    VLog.Error(this, e.Message, VPopup.Never);
                }
                #endregion
                // In immediate mode the reference table is rewritten whole, and the result table
                // gets this batch appended (or written fresh when the batch starts at 0).
                if (_LogImmediatly.Value)
                {
                    // Write movie info table
                    if (CreateReferenceTable)
                        WriteTable(movInfosNew, ReferenceTablePath, -1, -1);
                    WriteTable(movInfosNew, ResultTablePath, startIdx, idx);
                }

                lastStartIndex = startIdx;
            }
        }



        void FinishTest()
        {
            // Runs once per run; Init and Reset clear Finished so it can run again.
            if (!_Finished.Value)
            {
                VLog.Info(this, "Finishing Movie Test.");

                // Records the last batch; when lastMptf is 0 this call does nothing.
                if (movieIndex > 0)
                {
                    // Log movie status as the very last batch.
                    LogMovieStatus();
                }

                try
                {
                    // Without immediate mode both tables are written only here, in full.
                    if (!_LogImmediatly.Value)
                    {
                        // Write movie info tables
                        if (CreateReferenceTable)
                            WriteTable(movInfosNew, ReferenceTablePath, -1, -1);
                        WriteTable(movInfosNew, ResultTablePath, -1, -1);
                    }

                    // Any exception from writing or evaluation is logged, and the test is still
                    // marked finished.
                    EvaluateTest();
                }
                catch (Exception e)
                {
                    VLog.Error(this, e.Message, VPopup.Never);
                }

                _Finished.SetValue(true);
                Invalidate(BGroup.C);
            }
        }

        /// <summary>
        /// Compare movie status table to reference table.
        /// </summary>
        void EvaluateTest()
        {
            // Counts differences only when all batches were handed out, so finishing early leaves
            // ResultDiff at the 0 set by Init.
            if (allMoviesDone && movInfos != null && movInfosNew != null)
            {
                int movCount = movInfos.Count;
                int diffCount = 0;
                for (int i = 0; i < movCount; ++i)
                {
                    // Both lists have the same length because movInfosNew is copied entry by entry
                    // from movInfos.
                    if (!movInfos[i].ContentEquals(movInfosNew[i]))
                        ++diffCount;
                }
                _ResultDiff.SetValue(diffCount);
            }
        }

        /// <summary>
        /// Both Next and LogMovieStatus consult the reference entry, so a DoNotRead movie is
        /// neither shown nor given a result code.
        /// </summary>
        bool DoLoad(int movIdx)
        {
            // movies marked as DoNotRead are skipped
            return movInfos[movIdx].ErrorCode != MovieInfo.AVError.DoNotRead;
        }



        /// <summary>
        /// One table line: file name, extension, size and error code.
        /// </summary>
        public class MovieInfo
        {

            public enum AVError
            {
                Ok = 0,
                BadFile = 1,
                UnknownFormat = 2,
                UnsupportedFeature = 3,
                BadFormat = 4,
                NoVideo = 5,
                InternalError = 6,
                OutOfMemory = 7,
                FfmpegError = 8,
                NoAudio = 9,
                FileNotFound = 10,
                DoNotRead = 11,
                /// <summary>
                /// Given to lines without a fourth field; its value is 12, one past DoNotRead.
                /// </summary>
                Undefined
            }

            public MovieInfo(string file, string ext, long size, AVError error)
            {
                Filename = file;
                Extension = ext;
                Size = size;
                ErrorCode = error;
            }

            /// <summary>
            /// Copies all four fields, so a change to the copy's ErrorCode leaves the source
            /// unchanged.
            /// </summary>
            public MovieInfo(MovieInfo mi)
            {
                Filename = mi.Filename;
                Extension = mi.Extension;
                Size = mi.Size;
                ErrorCode = mi.ErrorCode;
            }

            public string Filename;

            public string Extension;

            public long Size;
            
            public AVError ErrorCode;

            public void SetErrorCode(AVError code)
            {
                ErrorCode = code;
            }

            public static MovieInfo Parse(string infoString)
            {
                // Empty fields are dropped, so "a|b|1|Ok" gives four parts and "a|b|1" gives three
                // with code Undefined; fewer than three parts make the size lookup throw.
                string[] sa = infoString.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                AVError e = AVError.Undefined;
                if (sa.Length == 4)
                {
                    // Enum.Parse accepts a member name or a number, so "Ok" and "0" both give Ok.
                    e = (AVError)Enum.Parse(typeof(AVError), sa[3]);
                }
                long sz = Int64.Parse(sa[2]);

                return new MovieInfo(sa[0], sa[1], sz, e);
            }

            /// <summary>
            /// Compares two movies with higher precision compared to default Equals().
            /// Because we do not want reference based comparison.
            /// </summary>
            /// <returns>true if both MovieInfos are identical</returns>
            public bool ContentEquals(MovieInfo mi)
            {
                // Compares the four fields by value; a null argument never matches.
                if (mi == null)
                    return false;

                return this.ErrorCode == mi.ErrorCode
                    && this.Extension == mi.Extension
                    && this.Filename == mi.Filename
                    && this.Size == mi.Size;
            }
        }

        #region ToolTip

        public override string GetToolTip()
        {
            // Shows the batch size after the base tooltip, e.g. "... @ 20".
            return base.GetToolTip() + " @ " + _MoviesPerTestFrame.Value;
        }

        #endregion

        #region IManagedCategories Members

        /// <summary>
        /// Lets the designer sort categories in the order given by SORTED.
        /// </summary>
        public bool CanSort { get { return true; } }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        public string[] GetDefaultCollapsed()
        {
            // null means no category is collapsed by default.
            return null;
        }

        #endregion // IManagedCategories Members
    }
}
