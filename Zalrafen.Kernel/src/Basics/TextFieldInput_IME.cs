/*
 * Connects keyboard input to a Rime input-method session and exposes the session's candidate menu
 * and committed text as component properties. Group A validation applies the config properties: it
 * sets the schema, gets an OpenCC conversion resource and pushes the option flags into the
 * session. Group B validation copies menu state, preview and newly committed text into the output
 * properties, passing every string through the OpenCC conversion. Key events go to ProcessKey,
 * which either feeds the session or edits CompositionText directly, then invalidates group B so
 * the next validation publishes the result. The no_commit flag makes the next group B pass skip
 * appending the session's commit text.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.InteropServices;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using System.Windows.Forms;

using Zalrafen.Basics.Rime;
using static Zalrafen.Text.OpenCC;

namespace Zalrafen.Basics
{
    [MetaData]
    public class TextFieldInput_IME : VComponent, IInputEventReceiver
    {
        /// <summary>
        /// Schema identifier used as the designer default for ConfigSchema; group A validation
        /// passes the configured value to the session's SetSchema.
        /// </summary>
        const string DEFAULT_SCHEMA = "luna_pinyin";

        #region Config Properties

        [OrdinaryProperty(Category = "Config", BGroup = BGroup.A | BGroup.B, Sort = 10, Default = DEFAULT_SCHEMA)]
        [Editor("Zalrafen.Designer.Wizards.IME_Scheme_TypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        internal VString ConfigSchema;

        /// <summary>
        /// Stored as an integer in ConfigConversion; ValidateComponent2 maps each value other than
        /// None to an OpenCC configuration name, and None leaves the name null.
        /// </summary>
        public enum Conversion
        {
            None = 0,
            Simplified = 1,
            Hong_Kong = 2,
            Taiwan = 3,
            Japanese_Kanji = 4,
        }

        [OrdinaryProperty(Category = "Config", BGroup = BGroup.A | BGroup.B, Sort = 20, Default = Conversion.Simplified, PropertyType = typeof(Conversion))]
        internal VInt32 ConfigConversion;

        [OrdinaryProperty(Category = "Config", BGroup = BGroup.A | BGroup.B, Sort = 30, Default = false)]
        internal VBoolean ConfigAsciiMode;

        [OrdinaryProperty(Category = "Config", BGroup = BGroup.A | BGroup.B, Sort = 35, Default = false)]
        internal VBoolean ConfigAsciiPunct;

        [OrdinaryProperty(Category = "Config", BGroup = BGroup.A | BGroup.B, Sort = 40, Default = false)]
        internal VBoolean ConfigHorizontal;

        [OrdinaryProperty(Category = "Config", BGroup = BGroup.A | BGroup.B, Sort = 45, Default = true)]
        internal VBoolean ConfigAutoCommit;

        #endregion

        #region Properties

        /// <summary>
        /// Copied into the active field only during group B validation, so a change takes effect
        /// after the next validation; while it is false, key events are ignored.
        /// </summary>
        [OrdinaryProperty(Category = "Control", BGroup = BGroup.B, Sort = 10, Default = true)]
        internal VBoolean ControlActive;

        [OrdinaryMethod(Category = "Control")]
        protected VMethod ControlReset;
        [VCategory("Control")]
        void OnControlReset(object sender, EventArgs e)
        {
            // Clears both the in-progress composition and the accumulated committed text, whereas
            // CompositionClear keeps CompositionText.
            session.ClearComposition();
            CompositionText.SetValue("");
            Invalidate(BGroup.B);
        }

        [OrdinaryMethod(Category = "Control")]
        [Description("Commits the candidate by index argument (0-9)")]
        protected VMethod ControlSelectCandidate;
        [VCategory("Control")]
        void OnControlSelectCandidate(object sender, EventArgs e)
        {
            if (session_valid && session.IsComposing)
            {
                // A missing or non-Int32 argument selects 0. Index 0 maps to D1, index 4 to D5 and
                // index 9 to D0, matching the digit keys the session uses to pick candidates.
                var index = Misc.Clamp((e as VEventArgsInt32)?.Arg ?? 0,0,9);
                var Key = (index==9?Keys.D0:(Keys.D1+index));
                ProcessKey(Key);
            }
        }

        /// <summary>
        /// The Menu and Composition outputs live in the lowercase b group, which group B validation
        /// adds after refreshing them from the session.
        /// </summary>
        [OrdinaryProperty(Category = "Menu", BGroup = BGroup.b, Sort = 10)]
        internal VArray<string> MenuCandidates;
        [OrdinaryProperty(Category = "Menu", BGroup = BGroup.b, Sort = 15)]
        internal VArray<string> MenuComments;
        [OrdinaryProperty(Category = "Menu", BGroup = BGroup.b, Sort = 20)]
        internal VInt32 MenuCandidateCount;
        [OrdinaryProperty(Category = "Menu", BGroup = BGroup.b, Sort = 25)]
        internal VInt32 MenuHighlighted;
        [OrdinaryProperty(Category = "Menu", BGroup = BGroup.b, Sort = 30)]
        internal VBoolean MenuLastPage;
        [OrdinaryProperty(Category = "Menu", BGroup = BGroup.b, Sort = 35)]
        internal VInt32 MenuPageSize;
        [OrdinaryProperty(Category = "Menu", BGroup = BGroup.b, Sort = 40)]
        internal VInt32 MenuPageNumber;

        [OrdinaryProperty(Category = "Composition", BGroup = BGroup.b, Sort = 10)]
        internal VString CompositionPreview;
        [OrdinaryProperty(Category = "Composition", BGroup = BGroup.b, Sort = 10)]
        internal VBoolean CompositionComposing;
        [OrdinaryProperty(Category = "Composition", BGroup = BGroup.b, Sort = 10)]
        internal VString CompositionText;
        [OrdinaryMethod(Category = "Composition")]
        protected VMethod CompositionClear;
        [VCategory("Composition")]
        void OnCompositionClear(object sender, EventArgs e)
        {
            // Only the session's pending composition is dropped; text already appended to
            // CompositionText stays.
            session.ClearComposition();
            Invalidate(BGroup.B);
        }
        [OrdinaryMethod(Category = "Composition")]
        protected VMethod CompositionCommit;
        [VCategory("Composition")]
        void OnCompositionCommit(object sender, EventArgs e)
        {
            // The invalidation lets the next group B pass append the session's commit text to
            // CompositionText, unless no_commit is set.
            session.CommitComposition();
            Invalidate(BGroup.B);
        }

        #endregion

        public override VSourceType SourceType
        {
            get
            {
                return VSourceType.Input;
            }
        }
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.B;
            }
        }

        /// <summary>
        /// Null if creation failed; session_valid becomes true only after SetSchema succeeds, and
        /// it gates both key handling and output refresh.
        /// </summary>
        Zalrafen.Basics.Rime.Session session;
        bool session_valid;
        
        bool active;
        /// <summary>
        /// When true, the next group B pass ignores session.CommitText; that pass resets it to
        /// false whenever the session is valid.
        /// </summary>
        bool no_commit;
        /// <summary>
        /// Passed back into GetOpenCC on each group A pass so the existing resource can be reused
        /// or replaced.
        /// </summary>
        VResOpenCC resOpenCC;

        public TextFieldInput_IME(VSite site, string name) : base(site, name)
        {
            CreateSession();
        }
        /// <summary>
        /// A failure is logged without a popup and leaves session null, so group A validation is
        /// skipped and session_valid stays false.
        /// </summary>
        void CreateSession()
        {
            try
            {
                session = LIBRIME.API.CreateSession();
            }
            catch (Exception ex)
            {
                VLog.Error(this, SR.E20061, ex, VPopup.Never);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (session != null)
                    session.Dispose();
                session = null;
                session_valid = false;
            }
            base.Dispose(disposing);
        }
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Only a version marker is written; the session and its state are rebuilt rather than
            // stored.
            serializer.WriteVersion(1);
        }
        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
        }
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
            // The new session gets its options on the next group A validation.
            CreateSession();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {

            if ((groups & BGroup.A) != 0 && session != null)
            {
                // The schema is reapplied only when the last attempt failed or the configured
                // schema changed. A failure keeps session_valid false, and the next group A pass
                // tries again.
                if(!session_valid || session.Schema!=ConfigSchema.Value)
                {
                    session_valid = false;
                    if(!session.SetSchema(ConfigSchema.Value))
                    {
                        VLog.Error(this,SR.E20062, VPopup.DesignOnly);
                    }
                    else
                    {
                        session_valid = true;
                    }

                }

                // Stays null for None or any value outside the enum.
                string conversion = null;
                switch ((Conversion)ConfigConversion.Value)
                {
                    case Conversion.Simplified:
                        conversion = "t2s";
                        break;
                    case Conversion.Hong_Kong:
                        conversion = "t2hk";
                        break;
                    case Conversion.Taiwan:
                        conversion = "t2tw";
                        break;
                    case Conversion.Japanese_Kanji:
                        conversion = "t2jp";
                        break;
                    default:
                        break;
                }

                resOpenCC = Zalrafen.Text.OpenCC.GetOpenCC(renderer.ResourceManager, resOpenCC, this, conversion);

                session.Options.SetOptions(Basics.Rime.Options.AsciiMode, ConfigAsciiMode.Value);
                session.Options.SetOptions(Basics.Rime.Options.AsciiPunct, ConfigAsciiPunct.Value);
                session.Options.SetOptions(Basics.Rime.Options.Horizontal, ConfigHorizontal.Value);
                session.Options.SetOptions(Basics.Rime.Options.AutoCommit, ConfigAutoCommit.Value);
                // Makes the group B pass that follows a config change skip the session's commit
                // text.
                no_commit = true;
            }

            if ((groups & BGroup.B) != 0)
            {
                active = ControlActive.Value;

                if(session_valid)
                {
                    // May be null; the null-conditional Select then yields null arrays, and
                    // Convert passes those through unchanged.
                    Candidate[] Candidates = session.PagedCandidates;
                    MenuCandidates.SetValue(Convert(Candidates?.Select(c => c.Text).ToArray()));
                    MenuComments.SetValue(Convert(Candidates?.Select(c => c.Comment).ToArray()));
                    MenuCandidateCount.SetValue(session.MenuNumCandidates);
                    MenuHighlighted.SetValue(session.MenuHighlightedCandidate);
                    MenuLastPage.SetValue(session.MenuIsLastPage);
                    MenuPageSize.SetValue(session.MenuPageSize);
                    MenuPageNumber.SetValue(session.MenuPageNo);

                    CompositionPreview.SetValue(Convert(session.CommitTextPreview));
                    CompositionComposing.SetValue(session.IsComposing);
                    var commit = session.CommitText;
                    if (!no_commit && commit != null)
                    {
                        // The whole accumulated text goes through Convert, not only the new
                        // commit. Text typed directly by ProcessKey is therefore converted here
                        // too.
                        CompositionText.SetValue(Convert(CompositionText.Value + commit));
                    }
                    no_commit = false;
                    // Adds the lowercase b group so that base validation handles the output
                    // properties just refreshed.
                    groups |= Zalrafen.Kernel.CModel.BGroup.b;
                }
            }

            return base.ValidateComponent2(renderer, device, groups);
        }

        string[] Convert(string[] text)
        {
            if (text is null)
                return null;
            return text.Select(t => Convert(t)).ToArray();
        }
        /// <summary>
        /// Falls back to the original text when there is no resource or library, or when conversion
        /// returns null.
        /// </summary>
        string Convert(string text)
        {
            if (text is null)
                return text;
            return text = resOpenCC?.LibOpenCC?.Convert(text) ?? text;
        }
        /// <summary>
        /// Map type 2 asks Win32 for the character a virtual key produces without modifiers; the
        /// high bit of the result marks a dead key.
        /// </summary>
        [DllImport("user32", EntryPoint = "MapVirtualKey")]
        static extern int MapVirtualKey(Keys uCode, uint uMapType);

        /// <summary>
        /// Only keyboard KeyDown atoms are handled, and their value is read as a Keys code.
        /// ProcessKey always returns false, so every event is reported as not consumed.
        /// </summary>
        public bool OnInputEvent(VRenderer renderer, VDevice device, EventAtom atom)
        {
            if (session_valid == false) return false;

            if (active == false) return false;

            if (atom.DeviceType == DeviceTypes.Keyboard)
            {
                if (atom.ID == "KeyDown")
                {
                    return ProcessKey((Keys)(atom as EventAtomInt).Value);
                }
            }
            return false;
        }

        bool ProcessKey(Keys value)
        {
            if (session_valid == false) return false;
            if (active == false) return false;

            // In vertical layout, Left and Right are neither sent to the session nor typed.
            // Masking with Keys.KeyCode drops the modifier bits, so Shift+Left is excluded as
            // well.
            if (!session.Options.Horizontal)
            {
                var key = value & Keys.KeyCode;
                if (key == Keys.Left || key == Keys.Right)
                    return false;
            }

            var modified = false;
            // A key goes to the session only if KeyMapper can translate it and the session accepts
            // it. Otherwise it falls through to direct editing of CompositionText.
            if (KeyMapper.Translate(value, out var keycode, out var mask) && session.ProcessKey(keycode, mask))
            {
                modified = true;
            }
            else
            {
                var commit = CompositionText.Value;
                // The switch compares the full value, modifiers included, so Shift+Back reaches
                // the default branch instead of deleting.
                switch (value)
                {
                    case Keys.Back:
                        // On empty text nothing is removed, but the text is still marked modified.
                        if (commit.Length > 0) commit = commit.Remove(commit.Length - 1);
                        modified = true;
                        no_commit = true;
                        break;
                    case Keys.Return:
                    case Keys.LineFeed:
                        commit += "\n";
                        modified = true;
                        no_commit = true;
                        break;
                    default:
                        // The mask clears the dead-key bit. For example, Keys.A yields 65, which
                        // appends 'A'; a key that produces no character yields 0 and leaves the
                        // text unchanged.
                        int unicode = MapVirtualKey(value, 2) & 0x7FFFFFFF;
                        if (unicode != 0)
                        {
                            commit += char.ConvertFromUtf32(unicode);
                            modified = true;
                            no_commit = true;
                        }
                        break;
                }
                // Written back on every fallback, even when no branch changed the text.
                CompositionText.SetValue(commit);
            }

            if (modified)
                Invalidate(BGroup.B);
            // The session's handling is not reported to the caller; OnInputEvent and
            // OnControlSelectCandidate both get false.
            return false;
        }
    }
}
