namespace Zalrafen.Basics.Rime
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>An Rime input session object.</summary>
    internal partial class Session
    {
        /// <summary>
        /// Zero after Dispose. Every native call below passes it as is.
        /// </summary>
        private IntPtr session_id;
        
        /// <summary>
        /// Field order and count must match the engine's struct, which the engine fills by layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RimeCommit
        {
            public int data_size;
            public IntPtr text;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int _select_candidate_on_current_page(IntPtr session_id, int index);

        /// <summary>
        /// Bound from the engine's function table in the static constructor rather than through
        /// DllImport.
        /// </summary>
        static _select_candidate_on_current_page RimeSelectCandidateOnCurrentPage = null;

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr RimeCreateSession();

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeDestroySession(IntPtr session_id);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeGetCurrentSchema(IntPtr session_id, IntPtr schema_id, int buffer_size);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeSelectSchema(IntPtr session_id, [MarshalAs(UnmanagedType.LPStr)] string schema_id);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeSimulateKeySequence(IntPtr session_id, [MarshalAs(UnmanagedType.LPStr)] string key_sequence);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeProcessKey(IntPtr session_id, int keycode, int modifier);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeGetContext(IntPtr session_id, ref RimeContext context);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeFreeContext(ref RimeContext context);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeGetCommit(IntPtr session_id, ref RimeCommit commit);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeFreeCommit(ref RimeCommit commit);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeCommitComposition(IntPtr session_id);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeClearComposition(IntPtr session_id);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeGetStatus(IntPtr session_id, ref RimeStatus status);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeFreeStatus(ref RimeStatus status);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeCandidateListBegin(IntPtr session_id, ref RimeCandidateListIterator iterator);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeCandidateListNext(ref RimeCandidateListIterator iterator);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern void RimeCandidateListEnd(ref RimeCandidateListIterator iterator);

        [DllImport("rime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int RimeCandidateListFromIndex(IntPtr session_id, ref RimeCandidateListIterator iterator, int index);

        /// <summary>
        /// Reading LIBRIME._api runs LIBRIME's static constructor first, so the table pointer is
        /// set before it is offset here.
        /// </summary>
        static Session()
        {
            // The function pointer is read from slot 75 of the table, at byte offset 75 *
            // IntPtr.Size: 600 in a 64-bit process, 300 in a 32-bit one. The index has to match
            // the table layout of the loaded library.
            var _select_candidate_on_current_page = LIBRIME._api + 75 * IntPtr.Size;

            _select_candidate_on_current_page = Marshal.ReadIntPtr(_select_candidate_on_current_page);
            RimeSelectCandidateOnCurrentPage = Marshal.GetDelegateForFunctionPointer<_select_candidate_on_current_page>(_select_candidate_on_current_page);
        }

        /// <summary>
        /// Reads a NUL-terminated buffer and decodes it as UTF-8. A null pointer gives null; an
        /// empty buffer gives an empty string.
        /// </summary>
        private static unsafe string GetString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;
            byte* q = (byte*)ptr.ToPointer();
            // p stops one past the terminator. For "ab" followed by NUL, p - q is 3 and the length
            // passed on is 2.
            byte* p = q; while (*(p++) != 0) { }
            return Encoding.UTF8.GetString(q, (int)(p - q) - 1);
        }

        /// <summary>Get the currently activated schema's ID</summary>
        public string Schema
        {
            get
            {
                // 256 bytes, the same limit given to the engine. The finally block frees it on
                // every path.
                IntPtr schema_id = Marshal.AllocCoTaskMem(256);
                try
                {
                    if (RimeGetCurrentSchema(session_id, schema_id, 256) != 0)
                    {
                        string res = Marshal.PtrToStringAnsi(schema_id);
                        // A failed call and a blank ID both give null.
                        if (!string.IsNullOrWhiteSpace(res))
                            return res;
                    }
                    return null;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(schema_id);
                }
            }
        }

        /// <summary>Select an active schema</summary>
        /// <param name="schema">schema ID, or null to reset to default schema</param>
        /// <returns>false if failed (e.g. schema not found)</returns>
        public bool SetSchema(string schema) => RimeSelectSchema(session_id, schema ?? "") != 0;

        /// <summary>
        /// Send a key sequence recognizable by Rime to the current session
        /// </summary>
        /// <param name="key_sequence">A string of keystrokes</param>
        /// <returns>true if successful</returns>
        public bool SimulateKeySequence(string key_sequence)
        {
            // The cached state is refreshed even when the engine rejects the sequence.
            var res = RimeSimulateKeySequence(session_id, key_sequence) != 0;
            this.Update();
            return res;
        }

        /// <summary>Send a single keystroke to the current session</summary>
        /// <param name="keycode">Rime defines rime_key_code enum for this argument, standing for modifier keys, function keys, punctuations, etc. a-z and A-Z are mapped to their ASCII code values. see rime_keycode.h</param>
        /// <param name="mask">Rime defines rime_modifier enum for this argument. single key modifiers and multiple key modifiers can be combined with bit or operation, which indicates multiple keys are being held simultaneously</param>
        /// <returns>true if rime accepts the keystroke, otherwise the key should be passed through to the client application</returns>
        /// <remarks>Keep in mind modifier keys if you design user interface with partially offloaded keyboard events handling</remarks>
        public bool ProcessKey(int keycode, int mask)
        {
            var res = RimeProcessKey(session_id, keycode, mask) != 0;
            // Only an accepted key refreshes the cached state. After a rejected key, the
            // properties keep their earlier values.
            if (res)
                Update();
            return res;
        }

        /// <summary>Backend function to retrieve current status of a session</summary>
        private void Update()
        {
            // Each step writes its own properties. A step whose native call fails leaves its
            // properties as they were, except CommitText, which becomes null.
            UpdateStatus();
            UpdateContext();
            UpdateCommit();
            UpdateCandidates();
        }
        
        // This is in unmanaged memory
        // "This object handle is :
        // * allocated inside librime;
        // * owned by the caller;
        // * valid until RimeFreeContext() or the next call to RimeGetContext().

        [StructLayout(LayoutKind.Sequential)]
        private struct RimeContext
        {
            /// <summary>
            /// Field order must match the engine's context struct, including the nested composition
            /// and menu, because the engine fills it by layout.
            /// </summary>
            public int data_size;
            public RimeComposition composition;
            public RimeMenu menu;
            public IntPtr commit_text_preview;
            public IntPtr select_labels;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RimeComposition
        {
            public int length;
            public int cursor_pos;
            public int sel_start;
            public int sel_end;
            public IntPtr preedit;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RimeMenu
        {
            public int page_size;
            public int page_no;
            /// <summary>
            /// A bool field marshals as a 4-byte value by default. Giving it a one-byte layout
            /// would shift every later field.
            /// </summary>
            public bool is_last_page;
            public int highlighted_candidate_index;
            public int num_candidates;
            public IntPtr candidates;
            public IntPtr select_keys;
        }
        
        private void UpdateContext()
        {
            var ctx = new RimeContext();
            // data_size has to be set before the call; the engine uses it to see how much room the
            // struct has.
            ctx.data_size = Marshal.SizeOf(typeof(RimeContext));

            // All strings are copied out before RimeFreeContext below, since the native buffers
            // stay valid only until then.
            if (RimeGetContext(session_id, ref ctx) != 0)
            {
                // The commit text pending for input
                this.CommitTextPreview = GetString(ctx.commit_text_preview);
                // composing text (an editable sentence during input)
                this.CompositionPreEdit = GetString(ctx.composition.preedit);
                this.CompositionLength = ctx.composition.length;
                this.CompositionCursorPos = ctx.composition.cursor_pos;
                this.CompositionSelStart = ctx.composition.sel_start;
                this.CompositionSelEnd = ctx.composition.sel_end;
                // The labels for designating candidates; usually '1234567890', or 'abcdefghij'.
                // When page-by-page selection is in use, the client may choose these labels as appropriate, e.g. '一二三四五' or '¹²³⁴⁵'
                var labelsptr = ctx.select_labels;
                var select_labels = new List<string>();
                // The label array ends at the first null pointer. A null array gives no labels.
                if (labelsptr != IntPtr.Zero)
                    while (true)
                    {
                        var labelptr = Marshal.ReadIntPtr(labelsptr); labelsptr += IntPtr.Size;
                        if (labelptr == IntPtr.Zero)
                            break;
                        else
                            select_labels.Add(GetString(labelptr));
                    }

                this.MenuPageSize = ctx.menu.page_size;
                this.MenuPageNo = ctx.menu.page_no;
                this.MenuIsLastPage = ctx.menu.is_last_page;
                this.MenuHighlightedCandidate = ctx.menu.highlighted_candidate_index;
                this.MenuNumCandidates = ctx.menu.num_candidates;
                // Candidates are packed as three pointers each: text, comment and one that is
                // skipped. Entry i therefore starts at i * 3 * IntPtr.Size, e.g. 48 bytes for i =
                // 2 in a 64-bit process.
                var candptr = ctx.menu.candidates;
                // "A page of candidates"
                this.PagedCandidates = new Candidate[ctx.menu.num_candidates];

                for (int i = 0; i < ctx.menu.num_candidates; ++i)
                {
                    // The candidate phrase
                    var u16 = GetString(Marshal.ReadIntPtr(candptr));
                    candptr += IntPtr.Size;
                    // optional annotation or comment
                    var c = GetString(Marshal.ReadIntPtr(candptr));
                    candptr += IntPtr.Size;
                    candptr += IntPtr.Size;
                    this.PagedCandidates[i] = new Candidate(u16, c);
                }
                // Must stay after every read of ctx, because the pointers in it are invalid
                // afterwards.
                RimeFreeContext(ref ctx);
            }
        }

        /// <summary>Select a candidate on the current page</summary>
        public bool PageSelectCandidateOnCurrentPage(int index)
        {
            var res = RimeSelectCandidateOnCurrentPage(session_id, index) != 0;
            this.Update();
            return res;
        }

        /// <summary>The commit text pending for input</summary>
        public string CommitTextPreview { get; private set; }

        /// <summary>Composing text (an editable sentence during input)</summary>
        public string CompositionPreEdit { get; private set; }

        /// <summary>Length of the composing text</summary>
        public int CompositionLength { get; private set; }

        /// <summary>Cursor position in the composing text</summary>
        public int CompositionCursorPos { get; private set; }

        /// <summary>Start of the selection in the composing text</summary>
        public int CompositionSelStart { get; private set; }

        /// <summary>End of the selection in the composing text</summary>
        public int CompositionSelEnd { get; private set; }

        /// <summary>Number of candidates per page</summary>
        public int MenuPageSize { get; private set; }

        /// <summary>Current page number</summary>
        public int MenuPageNo { get; private set; }

        /// <summary>Is the current page the last one?</summary>
        public bool MenuIsLastPage { get; private set; }

        /// <summary>Index of the highlighted candidate on the current page</summary>
        public int MenuHighlightedCandidate { get; private set; }

        /// <summary>Number of candidates on the current page</summary>
        public int MenuNumCandidates { get; private set; }

        /// <summary>A page of candidates</summary>
        public Candidate[] PagedCandidates { get; private set; }

        /// <summary>
        /// Layout must match the engine's status struct. Each bool field marshals as a 4-byte
        /// value, so reordering or resizing fields shifts the ones after them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RimeStatus
        {
            /// <summary>data size</summary>
            public int data_size;

            /// <summary>ID of active schema</summary>
            public IntPtr schema_id;

            /// <summary>Name of active schema</summary>
            public IntPtr schema_name;

            /// <summary>Is the current session disabled?</summary>
            public bool is_disabled;

            /// <summary>Whether the context.composition is non-empty?</summary>
            public bool is_composing;

            /// <summary>Is the current input mode English (off) or Chinese (on)?</summary>
            public bool is_ascii_mode;

            /// <summary>Is the current character form halfshape (off) or fullshape (on)?</summary>
            public bool is_full_shape;

            /// <summary>Is the current character set simplified Chinese only (off) or traditional (on)?</summary>
            public bool is_simplified;

            /// <summary>Is the current character set traditional only (off) or simplified (on)?</summary>
            public bool is_traditional;

            /// <summary>Is the current punctuation ASCII style?</summary>
            public bool is_ascii_punct;
            /// <summary>
            /// Both accessors map a null pointer to null.
            /// </summary>
            public string SchemeId => schema_id == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(schema_id);
            public string SchemeName => schema_name == IntPtr.Zero ? null : Marshal.PtrToStringAuto(schema_name);
        }

        private void UpdateCommit()
        {
            var commit = new RimeCommit();
            commit.data_size = Marshal.SizeOf(typeof(RimeCommit));

            // CommitText is null when the engine has nothing committed, so it reflects only the
            // latest update.
            if (RimeGetCommit(session_id, ref commit) != 0)
            {
                // text has been produced
                this.CommitText = GetString(commit.text);

                // Freed only after the text has been copied.
                RimeFreeCommit(ref commit);
            }
            else
                this.CommitText = null;
        }

        /// <summary>
        /// Get the text to be 'committed' to the host application or clipboard when the user commits text, i.e. finishes a candidate selection with TAB/SPACE
        /// </summary>
        public string CommitText { get; private set; }

        /// <summary>Bit flags of Rime options, programmatic interface</summary>
        public RimeOptionsImpl Options { get; private set; }


        private void UpdateStatus()
        {
            var inf = new RimeStatus();
            inf.data_size = Marshal.SizeOf(typeof(RimeStatus));

            // On failure, the previous status flags are kept.
            if (RimeGetStatus(session_id, ref inf) != 0)
            {
                this.IsDisabled = inf.is_disabled;
                this.IsComposing = inf.is_composing;
                this.IsAsciiMode = inf.is_ascii_mode;
                this.IsFullShape = inf.is_full_shape;
                this.IsSimplified = inf.is_simplified;
                this.IsTraditional = inf.is_traditional;
                this.IsAsciiPunct = inf.is_ascii_punct;
                RimeFreeStatus(ref inf);
            }
        }

        /// <summary>Is the current session disabled?</summary>
        public bool IsDisabled { get; private set; }

        /// <summary>Whether the context.composition is non-empty?</summary>
        public bool IsComposing { get; private set; }

        /// <summary>Is the current input mode English (off) or Chinese (on)?</summary>
        public bool IsAsciiMode { get; private set; }

        /// <summary>Is the current character form halfshape (off) or fullshape (on)?</summary>
        public bool IsFullShape { get; private set; }

        /// <summary>Is the current character set simplified Chinese only (off) or traditional (on)?</summary>
        public bool IsSimplified { get; private set; }

        /// <summary>Is the current character set traditional only (off) or simplified (on)?</summary>
        public bool IsTraditional { get; private set; }

        /// <summary>Is the current punctuation ASCII style?</summary>
        public bool IsAsciiPunct { get; private set; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RimeCandidateListIterator
        {
            /// <summary>
            /// The engine fills these fields as iteration proceeds. The reserved field keeps the
            /// struct at the size the engine writes into.
            /// </summary>
            public IntPtr ptr;
            public int index;
            public IntPtr text;
            public IntPtr comment;
            private IntPtr reserved;
        }

        private void UpdateCandidates()
        {
            var res = new List<Candidate>();

            var iter = new RimeCandidateListIterator();
            // Walks the full candidate list from the first entry, not just the current page. If
            // the list cannot be started, Candidates is an empty array.
            if (RimeCandidateListBegin(session_id, ref iter) != 0)
            {
                while (RimeCandidateListNext(ref iter) != 0)
                {
                    res.Add(new Candidate(GetString(iter.text), GetString(iter.comment)));
                }
                // Called only when Begin succeeded.
                RimeCandidateListEnd(ref iter);
            }

            Candidates = res.ToArray();
        }

        /// <summary>List all candidates</summary>
        public Candidate[] Candidates { get; private set; }
        
        /// <summary>
        /// Create a Rime input session.
        /// </summary>
        public Session()
        {
            // Update runs at once, so every property holds the session's initial state before the
            // constructor returns.
            session_id = RimeCreateSession();
            Options = new RimeOptionsImpl(session_id);
            Update();
        }

        private void Dispose(bool disposing)
        {
            void ReleaseUnmanagedResources()
            {
                // Zeroing session_id makes a second call a no-op, whether it comes from Dispose or
                // the finalizer. Options is null afterwards.
                if (session_id != IntPtr.Zero)
                {
                    RimeDestroySession(session_id);
                    session_id = IntPtr.Zero;
                    Options = null;
                }

            }
            ReleaseUnmanagedResources();
        }

        /// <summary>Dispose session. You should explicitly call Dispose()</summary>
        ~Session()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Stops the finalizer from running once the session has already been destroyed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Commit composed text and clear the context
        /// </summary>
        public bool CommitComposition()
        {
            // Refreshing here makes CommitText hold the text that was just committed.
            var res = RimeCommitComposition(session_id) != 0;
            this.Update();
            return res;
        }

        /// <summary>The user cancels editing</summary>
        public void ClearComposition()
        {
            // Refreshes so the cached composition and candidates reflect the cleared state.
            RimeClearComposition(session_id);
            this.Update();
        }
    }
}
