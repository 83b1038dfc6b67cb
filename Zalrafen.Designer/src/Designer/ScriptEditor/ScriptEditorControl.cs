/*
 * Provides a Windows Forms control that edits the text of one IScriptSource in a QWhale syntax
 * editor. Around the editor it shows a pair of type and member combo boxes, an error list, and
 * docked custom model and references panels. Setting ScriptSource runs Init, which creates two
 * parsers, loads the text and any saved editor state, and hooks the editor parser so each reparse
 * refills the error list, then the type combo, then the member combo. Toolbar buttons reach the
 * commands of a hidden menu strip through their Tag. The menu handlers run undo, clipboard,
 * search, test compile and save-and-exit. SaveAndExit serializes the editor state and commits it,
 * with the text, references and custom model items, back to the source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using QWhale.Editor;
using QWhale.Syntax;
using QWhale.Syntax.CodeCompletion;
using QWhale.Syntax.Lexer;
using QWhale.Syntax.Parsers;
using QWhale.Common;
using System.ComponentModel;
using System.IO;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Threading;
using TD.SandDock;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Script;


namespace Zalrafen.Designer.ScriptEditor
{
    /// <summary>
    /// Hosts one IScriptSource at a time in a syntax editor with class/member navigation, an error
    /// list, and references and custom model panels. With no source, the editor and lists are
    /// disabled.
    /// </summary>
    public class ScriptEditorControl : UserControl
    {
        #region Fields

        /// <summary>
        /// Base icon indices into imageList for each node kind. OnDrawItem adds the scope offset
        /// from ScopeImageIndex, which steps in tens like cImageDelta.
        /// </summary>
        private const int cDotImage = 0;
        private const int cEnumFieldImage = 1;
        /// <summary>
        /// Internal rather than private, so other classes in this assembly can use the same index
        /// into the image list that is shared with the custom model panel.
        /// </summary>
        internal const int cNameSpaceImage = 2;
        private const int cClassImage = 3;
        private const int cConstImage = 4;
        private const int cDelegateImage = 5;
        private const int cEnumImage = 6;
        private const int cEventImage = 7;
        private const int cFieldImage = 8;
        private const int cInterfaceImage = 9;
        private const int cMethodImage = 10;
        private const int cPropImage = 11;
        private const int cStructImage = 12;
        private const int cImageDelta = 10;

        /// <summary>
        /// One-shot timer that refills the member list after a selection change. It is null when
        /// the control is created in design mode, so every use checks for null first.
        /// </summary>
        private System.Timers.Timer memberUpdateTimer;
        /// <summary>
        /// The source being edited, or null when the control is detached. Only the ScriptSource
        /// setter assigns it, and most methods below test it before touching the editor.
        /// </summary>
        private IScriptSource scriptSource;
        /// <summary>
        /// Parser that holds only the generated base class source. It is never the editor's lexer;
        /// its tree is only read by the completion repository of netParser.
        /// </summary>
        private SyntaxParser netBaseParser;
        /// <summary>
        /// Parser set as the editor's Lexer. Its TextReparsed event drives the error and navigation
        /// lists, and UpdateShowErrors changes its options. It is not cleared on the detach path,
        /// so the next detach can unhook its handler.
        /// </summary>
        private SyntaxParser netParser;
        /// <summary>
        /// Set when the custom model changes. Modified combines it with the editor's own flag.
        /// </summary>
        private bool cmModified;
        /// <summary>
        /// Above zero while the navigation combos are being set in code.
        /// </summary>
        private int updateCount;
        /// <summary>
        /// Width in pixels of the icon area in owner-drawn combo entries. The constructor sets it
        /// to 16 before anything is drawn.
        /// </summary>
        private int ImageSize;

        /// <summary>
        /// Owns the editor, the image list and, at run time, the member timer, so all of them are
        /// disposed together in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private QWhale.Editor.SyntaxEdit syntaxEdit;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStrip tools;
        private System.Windows.Forms.ToolStripButton tsCompile;
        private System.Windows.Forms.Splitter splitter1;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ToolStripButton tsCut;
        private System.Windows.Forms.ToolStripButton tsCopy;
        private System.Windows.Forms.ToolStripButton tsPaste;
        private System.Windows.Forms.MenuStrip mainMenu;
        private System.Windows.Forms.ToolStripMenuItem miEdit;
        private System.Windows.Forms.ToolStripMenuItem miEditCut;
        private System.Windows.Forms.ToolStripMenuItem miEditCopy;
        private System.Windows.Forms.ToolStripMenuItem miEditPaste;
        private System.Windows.Forms.ToolStripSeparator tsSep1;
        private System.Windows.Forms.ToolStripMenuItem miEditUndo;
        private System.Windows.Forms.ToolStripMenuItem miEditRedo;
        private System.Windows.Forms.ToolStripSeparator miEditSep1;
        private System.Windows.Forms.ToolStripButton tsUndo;
        private System.Windows.Forms.ToolStripButton tsRedo;
        private System.Windows.Forms.ToolStripSeparator tsSep2;
        private System.Windows.Forms.ToolStripSeparator miEditSep2;
        private System.Windows.Forms.ToolStripMenuItem miEditSelectAll;
        private System.Windows.Forms.ToolStripMenuItem miFile;
        private System.Windows.Forms.ToolStripSeparator miFileSep2;
        private System.Windows.Forms.ToolStripMenuItem miFileClose;
        private TD.SandDock.DockableWindow dockReferences;
        private TD.SandDock.SandDockManager sandDM;
        /// <summary>
        /// Panel whose References list is passed to test compile and to Commit.
        /// </summary>
        private ReferencesControl referencesControl1;
        private TD.SandDock.DockableWindow dockErrors;
        private TD.SandDock.DockContainer dockContainer2;
        private System.Windows.Forms.ColumnHeader colErrorLine;
        private System.Windows.Forms.ColumnHeader colErrorColumn;
        private System.Windows.Forms.ColumnHeader colErrorDescription;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        /// <summary>
        /// Error list. Each row's Tag marks its kind: an ISyntaxError for parser errors, a
        /// CompilerError for test-compile messages, or a boxed int for status rows. DeleteErrors,
        /// the double-click handler and the drawing code all depend on these tags.
        /// </summary>
        private System.Windows.Forms.ListView lvErrors;
        private System.Windows.Forms.ColumnHeader errColLine;
        private System.Windows.Forms.ColumnHeader errColColumn;
        private System.Windows.Forms.ColumnHeader errColText;
        private TD.SandDock.DockContainer dockContainer3;
        private TD.SandDock.DockableWindow dockCustomModel;
        /// <summary>
        /// Panel that holds the custom model ScriptItems. These items feed the base class source,
        /// the linking of On methods, test compile and Commit.
        /// </summary>
        private CustomModelControl customModelControl1;
        private System.Windows.Forms.TableLayoutPanel tableCB;
        /// <summary>
        /// Owner-drawn, sorted list of type nodes from the editor's syntax tree. The items are
        /// ISyntaxNode objects, not strings.
        /// </summary>
        private System.Windows.Forms.ComboBox cbClasses;
        /// <summary>
        /// Owner-drawn, sorted list of the member nodes of the type selected in cbClasses.
        /// </summary>
        private System.Windows.Forms.ComboBox cbMembers;
        private TD.SandDock.DocumentContainer documentContainer1;
        /// <summary>
        /// Document tab that holds the editor and the combo row. Init writes the source title and
        /// language into its Text.
        /// </summary>
        private TD.SandDock.TabbedDocument tabbedDocument1;
        private System.Windows.Forms.ToolStripMenuItem miFileCompile;
        private System.Windows.Forms.ToolStripMenuItem miFileOptions;
        private System.Windows.Forms.ToolStripMenuItem miEditFind;
        private System.Windows.Forms.ToolStripButton tsFind;
        private System.Windows.Forms.ToolStripButton tsReplace;
        private System.Windows.Forms.ToolStripSeparator tsSep3;
        private System.Windows.Forms.ToolStripMenuItem miEditReplace;
        private System.Windows.Forms.ToolStripButton tsShowErrors;
        private System.Windows.Forms.ColumnHeader errColIcon;
        private System.Windows.Forms.ToolStripButton tsSaveAndExit;
        private System.Windows.Forms.ToolStripSeparator tsSep0;
        private System.Windows.Forms.ToolStripMenuItem miFileSaveAndExit;

        #endregion

        #region Properties

        /// <summary>
        /// Hidden from designer serialization, so the forms designer never writes an assignment of
        /// this property into InitializeComponent. The source is only set at run time.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IScriptSource ScriptSource
        {
            get { return scriptSource; }
            set
            {
                // Assigning a different source first runs Init with no source, which unhooks
                // TextReparsed from the old parser and detaches the child controls. Only then is
                // the new source stored and Init run again. Without the null pass the old parser's
                // handler would stay attached. Assigning null stops after the first pass.
                if(scriptSource != value)
                {
                    // set to null first
                    scriptSource = null;
                    Init(); 

                    if(value != null)
                    {
                        scriptSource = value;
                        Init();
                    }
                }
            }
        }

        public bool Modified
        {
            // Reports changes to either the text or the custom model. With no source it is always
            // false.
            get { return scriptSource != null ? syntaxEdit.Modified || cmModified : false; }
            // Setting writes the same value to both flags. After setting it to true with no
            // source, the getter still returns false.
            set
            {
                syntaxEdit.Modified = value;
                cmModified = value;
            }
        }

        /// <summary>
        /// Status strip supplied by the host. UpdateStatus writes the caret line, the column and
        /// the insert mode into its first three items. Assigning a different strip refreshes it at
        /// once; null turns status output off.
        /// </summary>
        public StatusStrip StatusStrip
        {
            get { return statusStrip; }
            set
            {
                if (statusStrip != value)
                {
                    statusStrip = value;
                    UpdateStatus();
                }
            }
        }

        #endregion

        #region Init
        /// <summary>
        /// Rebuilds the control for the current scriptSource. With a source it creates the parsers,
        /// loads the text and state, and configures the panels for the language. Without one it
        /// detaches and disables everything. Both paths end with the same refresh calls.
        /// </summary>
        private void Init()
        {
            // A freshly loaded or cleared source starts with no custom model changes, so Modified
            // reflects only edits made after this point.
            cmModified = false;

            if (scriptSource != null)
            {
                // Two parsers are created for the same language. netParser drives the editor;
                // netBaseParser holds the generated base class source that UpdateBaseSyntax loads.
                netBaseParser = CreateParser(scriptSource.Language);
                netParser = CreateParser(scriptSource.Language);

                // The setter's null pass has already cleared the Lexer, so an unknown language
                // leaves the editor with no lexer and no completion for this source.
                if (netParser != null)
                {
                    syntaxEdit.Lexer = netParser;
                    // Registering the base parser's tree lets code completion in the script offer
                    // what the base class source declares.
                    netParser.CompletionRepository.RegisterSyntaxTree(netBaseParser.SyntaxTree);

                    // let us known when parser events occur
                    netParser.TextReparsed += parser_TextReparsed;
                }

                // The same four controls are disabled on the detach path below. Those two branches
                // are the only places their Enabled state changes.
                syntaxEdit.Enabled = true;
                cbClasses.Enabled = true;
                cbMembers.Enabled = true;
                lvErrors.Enabled = true;

                // Example: title "Move" with CSharp gives "Move C#". A language value outside the
                // five labelled ones gives an empty label, which leaves a trailing space.
                tabbedDocument1.Text = string.Format("{0} {1}", scriptSource.Title, GetLanguageText(scriptSource.Language));

                bool ro;
                // The PlainText request returns the script text and reports through ro whether it
                // may be edited.
                string src = scriptSource.GetSource(ScriptSourceType.PlainText, out ro);
                // A script with no stored source starts from the generated template.
                if(src == null) src = scriptSource.GenerateSourceTemplate();
                syntaxEdit.Text = src;
                // Only the ro from this call decides read-only. The next GetSource call reuses ro
                // for its own out value after ReadOnly is already set.
                syntaxEdit.ReadOnly = ro;
                if (ro) tabbedDocument1.Text += " (read only)";

                // The StateCode request returns the serialized editor state that SaveAndExit
                // stored, or null when none was stored.
                string serialState = scriptSource.GetSource(ScriptSourceType.StateCode, out ro);
                // Stored editor state that fails to deserialize is ignored. The editor keeps its
                // defaults and the text stays loaded.
                if(serialState != null)
                    try
                    {
                        StringReader r = new StringReader(serialState);
                        XmlSerializer serializer = new XmlSerializer(typeof(XmlStateInfo));
                        XmlStateInfo si = (XmlStateInfo) serializer.Deserialize(r);
                        si.Assign(syntaxEdit);
                    }
                    catch {}

                // Both panels get the new source before HasCustomModel is read below, so that
                // check reads the panel as it is set for this source.
                customModelControl1.ScriptSource = scriptSource;
                referencesControl1.ScriptSource = scriptSource;

                // The custom model window is shown only when the panel reports a custom model;
                // otherwise it is closed.
                if (customModelControl1.HasCustomModel) dockCustomModel.Open(WindowOpenMethod.OnScreenSelect);
                else
                    dockCustomModel.Close();

                // Language is a flag set. The _Net bit enables test compiling, the references
                // panel and the class/member combos. While the combos are hidden, FillClasses,
                // FillMembers and the Update methods return early.
                if ((scriptSource.Language & ScriptLanguage._Net) != 0)
                {
                    dockReferences.Open(WindowOpenMethod.OnScreenSelect);
                    tsCompile.Enabled = true;
                    tableCB.Visible = true;
                } 
                else
                {
                    dockReferences.Close();                
                    tsCompile.Enabled = false;
                    tableCB.Visible = false;
                }
            }
            else
            {
                // Unhooks the old parser so its reparses no longer refill the lists of this
                // detached editor.
                if (netParser != null) netParser.TextReparsed -= parser_TextReparsed;

                syntaxEdit.Lexer = null;
                // The detach path empties the editor and leaves it disabled until another source
                // is assigned.
                syntaxEdit.Text = "";
                syntaxEdit.Enabled = false;
                cbClasses.Enabled = false;
                cbMembers.Enabled = false;
                // Every row is removed here, including compiler rows that FillErrors would
                // otherwise keep.
                lvErrors.Items.Clear();
                lvErrors.Enabled = false;

                tabbedDocument1.Text = "";

                customModelControl1.ScriptSource = null;
                referencesControl1.ScriptSource = null;
                syntaxEdit.Lexer = null;

                tableCB.Visible = false;

            }

            // These calls run on both paths. UpdateShowErrors acts only when netParser is set.
            // UpdateReferenceAssemblies and UpdateBaseSyntax return at once with no source.
            UpdateShowErrors();
            UpdateReferenceAssemblies();
            UpdateBaseSyntax();

            // Status and tool state are refreshed last, once the text, lexer and panels are in
            // place.
            UpdateStatus();
            UpdateTools();
        }

        /// <summary>
        /// Maps one language value to its display label. Any value other than the five listed,
        /// including other flag combinations, gives an empty string.
        /// </summary>
        public static string GetLanguageText(ScriptLanguage lang)
        {
            switch (lang) 
            {
                case ScriptLanguage.CSharp:             return "C#";
                case ScriptLanguage.JSharp:            return "J#";
                case ScriptLanguage.VB:       return "VB";
                case ScriptLanguage.SQL:                return "SQL";
                case ScriptLanguage.MSSQL:      return "MS-SQL";
                default:                                return "";
            }
        }

        void customModelControl1_ScriptItemsModified(object sender, EventArgs e)
        {
            // Custom model edits mark the script modified even when the text is unchanged. The
            // main parser is reparsed, and the base class source is regenerated from the new
            // items.
            cmModified = true;

            // perform a reparse on the main parser
            ISyntaxParser p = syntaxEdit.Lexer as ISyntaxParser;
            p.ReparseText();
            // Modified now reads true because of cmModified, so the command states are refreshed.
            UpdateTools();
            
            UpdateBaseSyntax();
        }

        /// <summary>
        /// Feeds code completion with the VLog and VPopup types and the script's assembly
        /// references. It runs on every Init that has a source, after the parser for that source is
        /// created.
        /// </summary>
        void UpdateReferenceAssemblies()
        {
            // Runs only for parsers derived from NetSyntaxParser. Registration only feeds code
            // completion, so failures are logged as warnings and ignored.
            if(scriptSource != null && netParser is NetSyntaxParser)
            {
                try
                {
                    ((NetSyntaxParser)netParser).RegisterType("VLog", typeof(VLog));
                    ((NetSyntaxParser)netParser).RegisterType("VPopup", typeof(VPopup));

                    foreach(ScriptReference r in scriptSource.References)
                    {
                        // The reference name is parsed as an assembly name. An invalid name throws
                        // here, outside the per-reference try, so the outer catch below ends
                        // registration for all remaining references.
                        AssemblyName an = new AssemblyName(r.Name);

                        // A name such as "Foo.dll" is reduced to "Foo" before the checks below.
                        // Names starting with Zalrafen.Kernel are then skipped, except
                        // Zalrafen.Kernel.Remoting and Zalrafen.Kernel.Remoting.Tools.
                        if (an.Name.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
                            an.Name = Path.GetFileNameWithoutExtension(an.Name);

                        // Ignore Kernel
                        if (an.Name.StartsWith("Zalrafen.Kernel") && an.Name != "Zalrafen.Kernel.Remoting"
                            && an.Name != "Zalrafen.Kernel.Remoting.Tools" && an.Name != "Zalrafen.OSC")
                            continue;

                        // we ignore errors while registering because this is just information for code completion
                        try
                        {
                            // The per-reference try keeps one failing reference from stopping the
                            // rest. GAC and file references both register by full assembly name;
                            // other reference types are not registered.
                            if (r.Type == ScriptReferenceType.GlobalAssembly)
                                ((NetSyntaxParser)netParser).RegisterAssembly(an.FullName);

                            else if (r.Type == ScriptReferenceType.LocalAssembly)
                                ((NetSyntaxParser)netParser).RegisterAssembly(an.FullName);
                        } catch(Exception e)
                        {
                            VLog.Warning("Script Editor", "Couldn't register code completion types", e);
                        }
                    }
                } catch(Exception e)
                {
                    // Reached when a type registration or an assembly name parse fails.
                    // Registration stops, and completion works with what was registered up to that
                    // point.
                    VLog.Warning("Script Editor", "Couldn't register code completion types", e);
                }
            }
        }

        /// <summary>
        /// Regenerates the base class source from the current custom model items and reloads
        /// netBaseParser with it, so completion in the script follows model edits. It is called
        /// from Init and after each custom model change.
        /// </summary>
        void UpdateBaseSyntax()
        {
            if(scriptSource != null)
            {
                ScriptItem[] items = customModelControl1.ScriptItems;
                string baseSyntax = scriptSource.GetBaseClassSourceCode(items);
                // A null base class source is loaded as empty text, which leaves the base parser
                // with an empty tree.
                if(baseSyntax == null) baseSyntax = "";
                
                // The new text replaces the parser's whole string list, and the reparse rebuilds
                // the base parser's tree from it.
                netBaseParser.Strings = new QWhale.Syntax.StringList(new StringReader(baseSyntax));
                netBaseParser.ReparseText();
            }
        }

        /// <summary>
        /// Returns a new parser on each call for the five supported languages. Init calls it twice,
        /// so the editor parser and the base source parser are always separate objects.
        /// </summary>
        static SyntaxParser CreateParser(ScriptLanguage lang)
        {
            switch (lang)
            {
                case ScriptLanguage.CSharp:             return new CsParser();
                case ScriptLanguage.JSharp:            return new JsParser();
                case ScriptLanguage.VB:       return new VbParser();
                case ScriptLanguage.SQL:                return new SqlParser();
                case ScriptLanguage.MSSQL:      return new MSSQLParser();
            }

            // An unknown language yields no parser, and Init checks netParser before using it.
            Console.WriteLine("Unknown Script Language: {0}", lang);
            return null;
        }

        /// <summary>
        /// Builds the child controls, links the toolbar to the menu, creates the member timer at
        /// run time, then runs Init with no source. A new control therefore starts disabled, with
        /// no lexer, until ScriptSource is set.
        /// </summary>
        public ScriptEditorControl()
        {
            ImageSize = 16;

            InitializeComponent();
            {
                // Ctrl+Y is added to the editor's own key list as redo, matching the shortcut
                // shown on the Redo button.
                syntaxEdit.KeyList.Add(Keys.Y | Keys.Control, syntaxEdit.KeyList.Handlers.redoEvent);
                // InitTools needs the toolbar and menu items that InitializeComponent creates, so
                // it must come after it.
                InitTools();
            }

            // The timer is created only at run time. It is added to components so Dispose disposes
            // it with the control.
            if(!DesignMode)
            {
                memberUpdateTimer = new System.Timers.Timer();
                components.Add(memberUpdateTimer);
                ((System.ComponentModel.ISupportInitialize)(this.memberUpdateTimer)).BeginInit();

                // Elapsed is marshaled onto the UI thread through this control. With AutoReset
                // false, each Start fires once, 250 ms later.
                memberUpdateTimer.SynchronizingObject = this;
                memberUpdateTimer.AutoReset = false;
                memberUpdateTimer.Interval = 250;
                memberUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(memberUpdateTimer_Elapsed);

                ((System.ComponentModel.ISupportInitialize)(this.memberUpdateTimer)).EndInit();
            }

            // scriptSource is still null here, so this runs the detach path: editor and lists
            // disabled, combos hidden, and tool states set.
            Init();
        }

        void memberUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Exceptions from FillMembers are swallowed so they cannot escape the timer callback.
            try
            {
                // update
                FillMembers();
            } catch {}
        }

        /// <summary>
        /// Calls the custom model visibility handler once when the control loads, passing null
        /// event arguments.
        /// </summary>
        void ScriptEditorControl_Load(object sender, EventArgs e)
        {
            customModelControl1_VisibleChanged(this, null);
        }
        #endregion

        #region syntax Edit Events

        /// <summary>
        /// FillClasses must run before FillMembers. FillClasses ends in UpdateClasses, which
        /// selects the type around the caret, and FillMembers lists the members of
        /// cbClasses.SelectedItem.
        /// </summary>
        void parser_TextReparsed(object sender, System.EventArgs e)
        {
            // Runs on every reparse of netParser while the handler is hooked, so all three lists
            // follow edits to the text.
            FillErrors();
            FillClasses();
            FillMembers();

        }

        void syntaxEdit_SelectionChanged(object sender, EventArgs e)
        {
            // UpdateTools ends by reselecting the type and member entries around the caret without
            // refilling them. Only the timer refills the member list here.
            UpdateStatus();
            UpdateTools();

            // The member list is refilled through the timer instead of directly on each selection
            // change. The timer is null at design time.
            if (memberUpdateTimer != null)
                memberUpdateTimer.Start();
        }


        /// <summary>
        /// Writes the caret position and the insert mode to the host's status strip. It returns at
        /// once when no strip is set.
        /// </summary>
        void UpdateStatus()
        {
            if(statusStrip == null) 
                return;

            Point p = syntaxEdit.Source.Position;
            
            // Status items 0, 1 and 2 must exist. Position is zero-based: X 4, Y 9 shows "Ln 10"
            // and "Col 5".
            statusStrip.Items[0].Text = string.Format("Ln {0}", p.Y+1);
            statusStrip.Items[1].Text = string.Format("Col {0}", p.X+1);
            statusStrip.Items[2].Text = syntaxEdit.Source.Overwrite ? "OVR" : "INS";
        }

        /// <summary>
        /// Refreshes the status items whenever the text source reports a state change.
        /// </summary>
        void syntaxEdit_SourceStateChanged(object sender, QWhale.Editor.NotifyEventArgs e)
        {
            UpdateStatus();
        }


        #endregion

        #region Main Tools

        /// <summary>
        /// Sets Enabled on every item in the collection, separators included, and on every nested
        /// menu item.
        /// </summary>
        void EnableAll(ToolStripItemCollection tsic, bool enabled)
        {
            foreach (ToolStripItem tsi in tsic)
            {
                tsi.Enabled = enabled;

                // Recurses into drop-down items so whole submenus follow the same state.
                if (tsi is ToolStripDropDownItem) EnableAll(((ToolStripDropDownItem)tsi).DropDownItems, enabled);
            }
        }

        /// <summary>
        /// Recomputes which commands are available from the editor's undo, clipboard and selection
        /// state and the script language. It then mirrors that state onto the toolbar and reselects
        /// the navigation combos. It is called after Init, selection changes, modified changes and
        /// custom model edits.
        /// </summary>
        void UpdateTools()
        {
            bool Enabled = (scriptSource != null);

            // Everything is enabled or disabled first; the lines below then narrow individual
            // commands.
            EnableAll(mainMenu.Items, Enabled);
            EnableAll(tools.Items, Enabled);

            // With no source, each command is forced off without querying the editor. Select All,
            // Find and Replace keep the state EnableAll gave them.
            miEditUndo.Enabled = Enabled ? syntaxEdit.Source.CanUndo() : false;
            miEditRedo.Enabled = Enabled ? syntaxEdit.Source.CanRedo() : false;

            miEditCut.Enabled = Enabled ? syntaxEdit.Selection.CanCut() : false;
            miEditCopy.Enabled = Enabled ? syntaxEdit.Selection.CanCopy() : false;
            miEditPaste.Enabled = Enabled ? syntaxEdit.Selection.CanPaste() : false;

            // The sync loop below copies this value onto tsCompile, so it replaces the Enabled
            // value Init gave that button.
            miFileCompile.Enabled = Enabled ? ((scriptSource.Language & ScriptLanguage._Net) != 0) : false;

            // Save & Exit stays enabled even without a source, in which case SaveAndExit returns
            // true at once.
            miFileSaveAndExit.Enabled = true;

            // Each toolbar button whose Tag is a menu item copies that item's Enabled and Checked
            // state, so this loop must follow the menu updates above. tsShowErrors has no Tag and
            // keeps its own Checked state.
            foreach(ToolStripItem synctool in tools.Items)
            {
                if(synctool.Tag is ToolStripItem)
                {
                    ToolStripItem connectMI = (ToolStripItem)synctool.Tag;
                    synctool.Enabled = connectMI.Enabled;

                    // A linked item that is not a ToolStripMenuItem counts as unchecked, so its
                    // button is cleared.
                    bool check=false;
                    if(connectMI is ToolStripMenuItem)
                        check = ((ToolStripMenuItem)connectMI).Checked;

                    if(synctool is ToolStripButton)
                        ((ToolStripButton)synctool).Checked = check;
                }
            }

            // Selection is restored from the caret, but the entries are not refilled. Refilling
            // happens only on reparse and through the member timer.
            UpdateClasses();
            UpdateMembers();
        }
        #endregion

        #region GetNodeList

        /// <summary>
        /// Entry point of the tree walk. It marks root as the starting node and appends matches to
        /// list in pre-order, each parent before its children.
        /// </summary>
        void GetNodeList(ref IList<ISyntaxNode> list, ISyntaxNode root, NetNodeType[] types, NetNodeType[] stopAtTypes, int depth)
        {
            _GetNodeList(ref list, root, types, stopAtTypes, depth, true);
        }

        void _GetNodeList(ref IList<ISyntaxNode> list, ISyntaxNode root, NetNodeType[] types, NetNodeType[] stopAtTypes, int depth, bool first)
        {
            // Depth is decremented before the check. A depth of 3 visits the root and its direct
            // children only, a depth of 1 visits nothing, and int.MaxValue sets no practical
            // limit.
            if (--depth == 0)
                return;

            if (root != null)
            {
                // Node kind alone decides a match: the node's integer type must equal one of the
                // listed NetNodeType values.
                if (Array.IndexOf(types, (NetNodeType)root.NodeType) >= 0)
                    list.Add(root);

                // stopAtTypes is not applied to the starting node, so a walk that starts at a
                // class still descends into it. A deeper node of a stop type is still added if it
                // is in types, but its children are not searched.
                if (!first && stopAtTypes != null && Array.IndexOf(stopAtTypes, (NetNodeType)root.NodeType) >= 0)
                    return;


                // Children get the depth already reduced by this level, so each level down has one
                // step less left.
                if(root.HasChildren)
                    foreach (ISyntaxNode child in root.ChildList)
                        _GetNodeList(ref list, child, types, stopAtTypes, depth, false);
            }            
        }
        #endregion

        #region Classes

        /// <summary>
        /// Rebuilds the type combo from the parser's tree and reselects the type around the caret.
        /// It then relinks custom model method items to their On methods in the Script class. It
        /// returns early while the combos are hidden, which also skips the relinking.
        /// </summary>
        void FillClasses()
        {
            if (!tableCB.Visible) return;

            ISyntaxParser parser = syntaxEdit.Lexer as ISyntaxParser;

            cbClasses.BeginUpdate();
            cbClasses.Items.Clear();

            // Fill with Namespaces & Classes
            if (parser != null)
            {
                IList<ISyntaxNode> nodes = new List<ISyntaxNode>();

                // With no stop types and no depth limit, nested types and types inside namespaces
                // are all listed. cbClasses has Sorted set, so the combo, not tree order, decides
                // the display order.
                GetNodeList(ref nodes, parser.SyntaxTree.Root,
                    new NetNodeType[] { NetNodeType.Class, NetNodeType.Structure, NetNodeType.Enum, NetNodeType.Delegate, NetNodeType.Interface },
                    null, int.MaxValue);

                foreach (ISyntaxNode node in nodes)
                    cbClasses.Items.Add(node);
            }

            cbClasses.EndUpdate();

            // Clear dropped the selection, so it is restored at once. updateCount keeps this from
            // moving the caret.
            UpdateClasses();

            // Every item's position is reset first. An item whose handler method no longer exists
            // then reads as Point.Empty, and the double-click handler treats it as not yet
            // written.
            foreach (ScriptItem item in customModelControl1.ScriptItems)
            {
                item.SourceCodePosition = Point.Empty;
            }

            IList<ISyntaxNode> cscripts = new List<ISyntaxNode>();
            // Only the first class named "Script" among the root and its direct children is used.
            // Its methods are searched down to its direct children.
            GetNodeList(ref cscripts, parser.SyntaxTree.Root, new NetNodeType[] { NetNodeType.Class }, null, 3);

            foreach (ISyntaxNode cscript in cscripts)
                if (cscript.Name == "Script")
                {
                    // search all methods
                    IList<ISyntaxNode> nodes = new List<ISyntaxNode>();
                    GetNodeList(ref nodes, cscript,
                        new NetNodeType[] { NetNodeType.ClassMethod },
                        null, 3);

                    foreach (ISyntaxNode child in nodes)
                    {
                        string name = child.Name;

                        // A method named "On" plus an item name is linked to the method item of
                        // that name; for example, "OnStart" links the item named "Start". The
                        // length check skips a method named just "On".
                        if(name.Length > 2 && name.StartsWith("On"))
                        {
                            name = name.Substring(2);

                            // Every method item with that name gets this method's position. If two
                            // methods strip to the same name, the one found later overwrites the
                            // earlier position.
                            foreach (ScriptItem item in customModelControl1.ScriptItems)
                                if (item is Zalrafen.Kernel.Script.ScriptMethodEventItem && ((Zalrafen.Kernel.Script.ScriptMethodEventItem)item).IsMethod && ((Zalrafen.Kernel.Script.ScriptMethodEventItem)item).Name == name)
                                    item.SourceCodePosition = child.Position;
                        }
                    }

                    break;
                }
        }

        /// <summary>
        /// Selects the listed type that contains the caret, without refilling the list.
        /// </summary>
        void UpdateClasses()
        {
            if (scriptSource == null || !tableCB.Visible) return;
            ISyntaxParser parser = syntaxEdit.Lexer as ISyntaxParser;
            if (parser == null) return;

            // updateCount stays above zero while SelectedIndex is set in code, so the
            // SelectedIndexChanged handlers return instead of moving the caret. The finally keeps
            // the count balanced if the lookup throws.
            updateCount++;
            try
            {
                int index = -1;
                // GetNodeAt gives the innermost node at the caret position. The loop below then
                // tests it and each ancestor against the combo's items through IndexOf.
                ISyntaxNode node = parser.GetNodeAt(syntaxEdit.Position);

                // Walks from the innermost node at the caret up through its parents until one of
                // them is an item in the list. If none is, the first item is shown in gray to mark
                // that the caret is outside every listed entry.
                while (node != null)
                {
                    index = cbClasses.Items.IndexOf(node);
                    if (index >= 0) break;

                    node = node.Parent;
                }

                if (index >= 0)
                {
                    cbClasses.SelectedIndex = index;
                    cbClasses.ForeColor = SystemColors.WindowText;
                }
                else
                {
                    // An empty list leaves nothing selected; only the gray color is applied.
                    if (cbClasses.Items.Count > 0)
                        cbClasses.SelectedIndex = 0;

                    cbClasses.ForeColor = Color.Gray;
                }

            }
            finally
            {
                updateCount--;
            }
        }
        #endregion

        #region Members

        /// <summary>
        /// Rebuilds the member combo for the type selected in cbClasses. With no selected type the
        /// list stays empty.
        /// </summary>
        void FillMembers()
        {
            if (!tableCB.Visible) return;
            ISyntaxParser parser = syntaxEdit.Lexer as ISyntaxParser;

            cbMembers.BeginUpdate();
            cbMembers.Items.Clear();

            // When called from the timer, this uses the type that UpdateTools last selected for
            // the caret.
            ISyntaxNode thisclass = cbClasses.SelectedItem as ISyntaxNode;

            if (parser != null && thisclass != null)
            {
                IList<ISyntaxNode> nodes = new List<ISyntaxNode>();

                // The walk stops at nested types, and the two type lists do not overlap. As a
                // result, nested types and their members are left out of this type's member list.
                GetNodeList(ref nodes, thisclass,
                    new NetNodeType[] { NetNodeType.ClassMethod, NetNodeType.Method, NetNodeType.Sub, NetNodeType.Field, NetNodeType.Property, NetNodeType.Event },
                    new NetNodeType[] { NetNodeType.Class, NetNodeType.Structure, NetNodeType.Enum, NetNodeType.Delegate, NetNodeType.Interface },
                     int.MaxValue);

                foreach (ISyntaxNode node in nodes)
                    cbMembers.Items.Add(node);
            }

            cbMembers.EndUpdate();

            // Reselects the member at the caret after the refill. updateCount prevents the
            // selection from moving the caret.
            UpdateMembers();
        }

        /// <summary>
        /// Applies the lookup of UpdateClasses to cbMembers. The innermost listed member that
        /// contains the caret is selected; when the caret is outside every member, the first entry
        /// is shown in gray.
        /// </summary>
        void UpdateMembers()
        {
            if (scriptSource == null || !tableCB.Visible) return;
            ISyntaxParser parser = syntaxEdit.Lexer as ISyntaxParser;
            if (parser == null) return;

            updateCount++;
            try
            {
                int index = -1;
                ISyntaxNode node = parser.GetNodeAt(syntaxEdit.Position);

                while (node != null)
                {
                    index = cbMembers.Items.IndexOf(node);
                    if (index >= 0) break;

                    node = node.Parent;
                }

                if (index >= 0)
                {
                    cbMembers.SelectedIndex = index;
                    cbMembers.ForeColor = SystemColors.WindowText;
                }
                else
                {
                    if (cbMembers.Items.Count > 0)
                        cbMembers.SelectedIndex = 0;

                    cbMembers.ForeColor = Color.Gray;
                }

            } finally
            {
                updateCount--;
            }
        }

        #endregion

        #region Errors

        /// <summary>
        /// Applies the Show Errors toggle to netParser and to the editor's painting. It is called
        /// from Init and when the toggle is clicked.
        /// </summary>
        void UpdateShowErrors()
        {
            if(netParser != null)
            {
                if (tsShowErrors.Checked)
                {
                    // Node errors exist only after a reparse with the option set. Clearing the
                    // option also removes highlighting already drawn.
                    netParser.Options |= SyntaxOptions.EnableNodeErrors;
                    syntaxEdit.SyntaxPaint.SyntaxErrorsHints = true;
                    netParser.ReparseText();

                    // Highlighting is requested only when the editor's source lists at least one
                    // error after the reparse.
                    if (syntaxEdit.Source.SyntaxErrors.Count > 0)
                        syntaxEdit.Source.HighlightSyntaxErrors();
                }
                else
                {
                    netParser.Options &= ~SyntaxOptions.EnableNodeErrors;
                    syntaxEdit.SyntaxPaint.SyntaxErrorsHints = false;
                    syntaxEdit.Source.UnhighlightSyntaxErrors();
                }
            }
        }

        /// <summary>
        /// Collects the errors of every node in the tree, each parent before its children.
        /// </summary>
        void GetErrorList(ref IList<ISyntaxError> list, ISyntaxNode root)
        {
            if (root != null)
            {
                if (root.HasErrors)
                    foreach (ISyntaxError error in root.Errors)
                        list.Add(error);

                if (root.HasChildren)
                    foreach (ISyntaxNode child in root.ChildList)
                        GetErrorList(ref list, child);
            }
        }

        /// <summary>
        /// Rebuilds the syntax-error rows from the errors attached to the nodes of the parser's
        /// tree. Other rows are left as they are.
        /// </summary>
        void FillErrors()
        {
            if (lvErrors == null) return;

            lvErrors.BeginUpdate();

            // Only syntax-error rows and int-tagged status rows are removed here. CompilerError
            // rows from the last test compile stay in the list across reparses.
            DeleteErrors(typeof(int));
            DeleteErrors(typeof(ISyntaxError));
            ISyntaxParser parser = syntaxEdit.Lexer as ISyntaxParser;

            if (parser != null)
            {
                IList<ISyntaxError> list = new List<ISyntaxError>();
                GetErrorList(ref list, parser.SyntaxTree.Root);

                for (int i = 0; i < list.Count; i++)
                {
                    string[] items = new string[] { "", (list[i].Position.Y + 1).ToString(), (list[i].Position.X + 1).ToString(), list[i].Description };
                    ListViewItem item = new ListViewItem(items);
                    // Image 43 is the "error.png" entry of imageList; compiler warnings use 45,
                    // "warning.png".
                    item.ImageIndex = 43;
                    // The tag lets double-click select the error's range and lets DeleteErrors
                    // find the row again.
                    item.Tag = list[i];

                    lvErrors.Items.Add(item);
                }
            }

            lvErrors.EndUpdate();
        }

        /// <summary>
        /// Removes the rows whose Tag is an instance of tagType, whether of that exact type,
        /// derived from it or implementing it.
        /// </summary>
        void DeleteErrors(Type tagType)
        {
            // delete errors & compile messages
            for (int i = lvErrors.Items.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so RemoveAt does not shift rows not yet visited. A null
                // tagType removes every row. Every row must carry a non-null Tag, because GetType
                // is called on each one.
                object tag = lvErrors.Items[i].Tag;

                if (tagType == null || tagType.IsAssignableFrom(tag.GetType()))
                    lvErrors.Items.RemoveAt(i);
            }
        }

        /// <summary>
        /// Jumps to the location of the double-clicked row; syntax errors also select their range.
        /// Status rows, tagged with an int, match neither branch and do nothing.
        /// </summary>
        void lvErrors_DoubleClick(object sender, EventArgs e)
        {
            if (lvErrors == null) return;

            if (lvErrors.SelectedItems.Count > 0)
            {
                object tag = lvErrors.SelectedItems[0].Tag;

                if (tag != null && tag is ISyntaxError)
                {
                    // ISyntaxError positions are already zero-based editor coordinates.
                    syntaxEdit.MoveTo(((ISyntaxError)tag).Position);
                    syntaxEdit.Selection.SetSelection(SelectionType.Stream, ((ISyntaxError)tag).Range.StartPoint, ((ISyntaxError)tag).Range.EndPoint);
                    syntaxEdit.Focus();
                }
                else if (tag != null && tag is CompilerError)
                {
                    int line = ((CompilerError)tag).Line;
                    int column = ((CompilerError)tag).Column;

                    // CompilerError lines and columns are one-based. A 0 means the compiler gave
                    // no location, and then the caret does not move.
                    if (line > 0 && column > 0)
                    {
                        syntaxEdit.MoveTo(new Point(column - 1, line - 1));
                        syntaxEdit.Focus();
                    }
                }
            }
        }


        /// <summary>
        /// Owner drawing is on for the whole list so the icon column can be drawn; headers just use
        /// default drawing.
        /// </summary>
        void lvErrors_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        void lvErrors_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Only the first column is owner-drawn; the other columns use default drawing.
            if (e.ColumnIndex > 0)
            {
                e.DrawDefault = true;
                return;
            }

            // The background is drawn here because this column shows only an icon and no text.
            e.DrawBackground();

            // draw the icon for each error type
            int idx = e.Item.ImageIndex;

            // Status rows keep the default image index of -1 and get only a background.
            if (imageList != null && idx >= 0 && idx < imageList.Images.Count)
            {
                // scale the bitmap -- use pixel scaling o prevent smoothing artifacts
                Image image = imageList.Images[idx];
                // The icon is drawn as a square the height of the row, from a 16x16 pixel source
                // rectangle of the image.
                Rectangle dest = new Rectangle(e.Bounds.Location, new Size(e.Bounds.Height, e.Bounds.Height));
                // The source rectangle is fixed, so with a 17-pixel row the 16x16 icon is
                // stretched to 17x17.
                e.Graphics.DrawImage(image, dest, 0, 0, 16, 16, GraphicsUnit.Pixel);
            }
        }

        #endregion

        #region Tool Bar & Menu
        void InitTools()
        {
            // Tag links each toolbar button to its menu item. tools_ItemClicked performs the menu
            // item's click, and UpdateTools copies its state. The menu strip is hidden, so the
            // toolbar reaches these commands through these links.
            tsSaveAndExit.Tag = miFileSaveAndExit;
            tsCompile.Tag = miFileCompile;
            // Passes F5, the Compile menu item's shortcut, to AdjustToolTip for the Compile
            // button.
            Shared.UnifiedCommand.AdjustToolTip(tsCompile, miFileCompile.ShortcutKeys);

            tsUndo.Tag = miEditUndo;
            tsRedo.Tag = miEditRedo;
            tsCut.Tag = miEditCut;
            tsCopy.Tag = miEditCopy;
            tsPaste.Tag = miEditPaste;
            tsFind.Tag = miEditFind;
            tsReplace.Tag = miEditReplace;

            // Add Key Shortcuts to tooltips
            tsUndo.Text = Shared.UnifiedCommand.GetShortCutText(tsUndo.Text, Keys.Control | Keys.Z);
            tsRedo.Text = Shared.UnifiedCommand.GetShortCutText(tsRedo.Text, Keys.Control | Keys.Y);
            tsCut.Text = Shared.UnifiedCommand.GetShortCutText(tsCut.Text, Keys.Control | Keys.X);
            tsCopy.Text = Shared.UnifiedCommand.GetShortCutText(tsCopy.Text, Keys.Control | Keys.C);
            tsPaste.Text = Shared.UnifiedCommand.GetShortCutText(tsPaste.Text, Keys.Control | Keys.V);
            tsFind.Text = Shared.UnifiedCommand.GetShortCutText(tsFind.Text, Keys.Control | Keys.F);
            tsReplace.Text = Shared.UnifiedCommand.GetShortCutText(tsReplace.Text, Keys.Control | Keys.H);
        }

        /// <summary>
        /// Runs the menu command linked to the clicked button, so each command has one handler
        /// shared by toolbar and menu. Show Errors has no Tag and is handled before the lookup.
        /// </summary>
        void tools_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Handle Show Error Button
            if (e.ClickedItem == tsShowErrors)
            {
                // Show Errors toggles itself here because it has no linked menu item. It starts
                // checked and hidden, so syntax errors are shown by default.
                tsShowErrors.Checked = !tsShowErrors.Checked;
                UpdateShowErrors();
            }

            ToolStripItem connectedInMenu = e.ClickedItem.Tag as ToolStripItem;

            // PerformClick does nothing on a disabled menu item, so a button cannot run a command
            // that UpdateTools turned off.
            if (connectedInMenu != null) 
                connectedInMenu.PerformClick();
        }

        /// <summary>
        /// Handles the File commands. Compile test-compiles the current text and lists the results;
        /// Save &amp; Exit commits and raises CloseByTool.
        /// </summary>
        void miFile_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Every File command first clears compiler rows and int-tagged status rows.
            // Syntax-error rows are left for FillErrors to replace.
            DeleteErrors(typeof(System.CodeDom.Compiler.CompilerError));
            DeleteErrors(typeof(int));
            {
                try
                {

                    if (e.ClickedItem == miFileCompile)
                    {

                        if (scriptSource != null)
                        {
                            // Compiles the editor's current text with the references and items
                            // currently in the panels, so unsaved edits are what gets tested.
                            CompilerResults results = scriptSource.TestCompile(syntaxEdit.Text, referencesControl1.References, customModelControl1.ScriptItems, Zalrafen.Kernel.Gfx.VRenderer.INSTANCE.UriManager);

                            // A null result is treated as a failed compile and shown as a single
                            // status row.
                            if (results == null)
                            {
                                var item = new ListViewItem(new string[] { "", "", "", "Compilation failed" });
                                // Status rows are tagged with an int so DeleteErrors(typeof(int))
                                // removes them on the next reparse or File command.
                                item.Tag = 0;
                                lvErrors.Items.Add(item);
                            }
                            else
                            {
                                if (results.Errors.HasErrors || results.Errors.HasWarnings)
                                {
                                    foreach (CompilerError error in results.Errors)
                                    {
                                        // A line or column of 0 means no location and is shown
                                        // blank.
                                        string line = error.Line > 0 ? (error.Line).ToString() : "";
                                        string column = error.Column > 0 ? (error.Column).ToString() : "";

                                        ListViewItem item = new ListViewItem(new string[] { "", line, column, error.ErrorText });
                                        item.ImageIndex = (error.IsWarning) ? 45 : 43;
                                        // With the CompilerError as tag, double-click can jump to
                                        // the message and the next File command can remove the
                                        // row.
                                        item.Tag = error;

                                        lvErrors.Items.Add(item);
                                    }
                                }
                                else
                                {
                                    var item = new ListViewItem(new string[] { "", "", "", "Compile complete -- No errors!" });
                                    item.Tag = 0;
                                    lvErrors.Items.Add(item);
                                }
                            }
                        }
                    }
                    else if (e.ClickedItem == miFileSaveAndExit)
                    {
                        // Save & Exit saves without asking. CloseByTool is raised after a
                        // successful save, or at once when nothing changed.
                        if (Modified)
                        {
                            // Without a prompt SaveAndExit returns true after committing. If the
                            // commit throws, the catch below logs it and CloseByTool is not
                            // raised.
                            if (SaveAndExit(false))
                            {
                                if (closeByToolHandler != null) closeByToolHandler(this, new EventArgs());
                            }
                        }
                        else
                        {
                            if (closeByToolHandler != null) closeByToolHandler(this, new EventArgs());
                        }
                    }
                } catch (Exception err)
                {
                    // A failing File command is logged and shown in a popup instead of propagating
                    // out of the menu event.
                    VLog.Error("Script Editor", "Failed:", err, VPopup.Show);
                }
            }
        }

        /// <summary>
        /// Runs the editor command for the clicked Edit item. Undo, redo and the clipboard commands
        /// check availability again before acting.
        /// </summary>
        void miEdit_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem == miEditUndo)
            {
                if (syntaxEdit.Source.CanUndo()) syntaxEdit.Source.Undo();

            } else if (e.ClickedItem == miEditRedo)
            {
                if (syntaxEdit.Source.CanRedo()) syntaxEdit.Source.Redo();
            } else if (e.ClickedItem == miEditCut)
            {
                if (syntaxEdit.Selection.CanCut()) syntaxEdit.Selection.Cut();
            } else if (e.ClickedItem == miEditCopy)
            {
                if (syntaxEdit.Selection.CanCopy()) syntaxEdit.Selection.Copy();
            } else if (e.ClickedItem == miEditPaste)
            {
                if (syntaxEdit.Selection.CanPaste()) syntaxEdit.Selection.Paste();
            } else if (e.ClickedItem == miEditSelectAll)
            {
                syntaxEdit.Selection.SelectAll();
            }
            else if (e.ClickedItem == miEditFind)
            {
                // The search and replace dialogs are shown with this control as their owner.
                syntaxEdit.DisplaySearchDialog(this);
            }
            else if (e.ClickedItem == miEditReplace)
            {
                syntaxEdit.DisplayReplaceDialog(this);
            }
        }
        #endregion

        #region ComboBox Draw

        /// <summary>
        /// Both combos share one drawing routine.
        /// </summary>
        void cbClasses_DrawItem(object sender, DrawItemEventArgs e)
        {
            OnDrawItem((ComboBox)sender, e);
        }

        void cbMembers_DrawItem(object sender, DrawItemEventArgs e)
        {
            OnDrawItem((ComboBox)sender, e);
        }

        /// <summary>
        /// Draws one combo entry as an icon chosen by node kind and scope, followed by the node's
        /// formatted text. Entries that are not syntax nodes get only their background.
        /// </summary>
        void OnDrawItem(ComboBox combo, DrawItemEventArgs e)
        {
            // The index is -1 when the combo draws with no item to show, and then nothing is
            // drawn.
            if (e.Index < 0 || e.Index >= combo.Items.Count) return;

            e.DrawBackground();

            bool isDisabled = ((e.State & DrawItemState.Disabled) != 0);
            // Focus counts only when the system is not suppressing the focus rectangle.
            bool itemHasFocus = (e.State & DrawItemState.Focus) != 0 && (e.State & DrawItemState.NoFocusRect) == 0;
            bool isSelected = ((e.State & DrawItemState.Selected) != 0);

            if (itemHasFocus) 
                e.DrawFocusRectangle();

            object item = combo.Items[e.Index];
            string text = string.Empty;

            if (item != null && item is ISyntaxNode)
            {
                ISyntaxNode node = (ISyntaxNode)item;
                text = GetFormattedText(node);

                // The icon takes the left ImageSize pixels of the item, or the whole width if the
                // item is narrower. The text starts one pixel to the right of the icon.
                Rectangle iconBounds = new Rectangle(e.Bounds.Left, e.Bounds.Top, Math.Min(e.Bounds.Width, ImageSize), e.Bounds.Height);
                Rectangle textBounds = new Rectangle(iconBounds.Right + 1, e.Bounds.Top, e.Bounds.Width - iconBounds.Right - 1, e.Bounds.Height);

                // The whole State is compared, so the highlight fill is used only when HotLight is
                // the sole state flag.
                if (e.State == DrawItemState.HotLight)
                    e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);

                // determine icon
                int index = 0;
                // The icon index is the base index from IsValidNode plus a scope offset: private
                // adds 10, protected 20 and public 30. Kinds past the namespace icon with no Scope
                // attribute add 10. A public method gives 10 + 30 = 40; a class with no Scope
                // gives 3 + 10 = 13.
                IsValidNode((NetNodeType)node.NodeType, out index);
                index += ScopeImageIndex(node, index > cNameSpaceImage);

                if (index >= 0 && index < imageList.Images.Count)
                    e.Graphics.DrawImage(imageList.Images[index], iconBounds);

                // The text takes the combo's ForeColor, which UpdateClasses and UpdateMembers set
                // to gray when the caret is outside every entry. Disabled and selected states
                // override it.
                Brush br = new SolidBrush(combo.ForeColor);
                if (isDisabled) br = Brushes.Gray;
                else if (isSelected) br = SystemBrushes.HighlightText;

                e.Graphics.DrawString(text, Font, br, textBounds);
            }
        }

        /// <summary>
        /// Builds the label for a node. Classes and structures get their full dotted path,
        /// method-like nodes get their name plus a parameter list, and other kinds get their bare
        /// name. A null node gives an empty string.
        /// </summary>
        string GetFormattedText(ISyntaxNode node)
        {
            string result = string.Empty;

            if(node != null)
                if (node.NodeType == (int)NetNodeType.Class || node.NodeType == (int)NetNodeType.Structure)
                {
                    result = node.Name;

                    ISyntaxNode parent = node.Parent;
                    while (parent != null)
                    {
                        // Prefixes each named ancestor, so class "B" in namespace "A" shows as
                        // "A.B". Ancestors with an empty name add nothing.
                        result = parent.Name != string.Empty ? string.Format("{0}.{1}", parent.Name, result) : result;
                        parent = parent.Parent;
                    }
                }
                else
                {
                    result = IsParamNode((NetNodeType)node.NodeType) ? GetParamText(node) : string.Empty;
                    // GetParamText always returns at least "()", so every method-like node shows a
                    // parameter list, such as "Run()". Other kinds show their bare name.
                    result = result != string.Empty ? string.Format("{0}{1}", node.Name, result) : node.Name;
                }

            return result;
        }

        /// <summary>
        /// Nodes of these three kinds get a parameter list in their label.
        /// </summary>
        bool IsParamNode(NetNodeType nodeType)
        {
            return nodeType == NetNodeType.Sub || nodeType == NetNodeType.Method || nodeType == NetNodeType.ClassMethod;
        }

        /// <summary>
        /// Builds the parenthesized parameter list from the Parameter children of the node found as
        /// Parameters. Any node kind other than Parameter among those children is skipped. If no
        /// Parameters node is found, the result is "()".
        /// </summary>
        string GetParamText(ISyntaxNode node)
        {
            string param = string.Empty;
            ISyntaxNode nParams = node.FindNode((int)NetNodeType.Parameters);

            if (nParams != null && nParams.HasChildren)
            {
                foreach (ISyntaxNode nParam in nParams.ChildList)
                {
                    if (nParam.NodeType == (int)NetNodeType.Parameter)
                    {
                        string parambase = string.Empty;
                        string paraminterm = string.Empty;

                        if (nParam.HasAttributes)
                        {
                            foreach (ISyntaxAttribute nAttr in nParam.AttributeList)
                            {
                                // Attributes are matched by the names of the enum members, for
                                // example "Scope".
                                if(nAttr.Name == NetNodeType.Scope.ToString() || nAttr.Name == NetNodeType.Optionality.ToString())
                                    parambase += ' ' + (string)nAttr.Value;

                                // If a parameter carries several Name attributes, the last one
                                // wins.
                                if (nAttr.Name == NetNodeType.Name.ToString())
                                    paraminterm = (string)nAttr.Value;
                            }
                        }

                        string paramtype = nParam.Name;

                        String[] strarr = { parambase, paraminterm, paramtype };
                        // With no Scope or Optionality attribute the first part is empty but still
                        // gets a separator, so the parameter text begins with a space. Each Scope
                        // or Optionality value also brings its own leading space.
                        string paramstring = String.Join(" ", strarr);

                        // Example: a parameter node named "int" with Name attribute "x" and no
                        // Scope or Optionality gives " x int", so the list reads "( x int)". Later
                        // parameters are joined with ", ".
                        param += param == string.Empty ? paramstring : ", " + paramstring;
                    }
                }
            }

            return '(' + param + ')';
        }

        /// <summary>
        /// Maps a node kind to its base icon index and reports whether the kind has one. Unknown
        /// kinds give false and -1. OnDrawItem ignores the result and still adds a scope offset: an
        /// unknown kind with public scope gives -1 + 30 = 29, and with no scope stays at -1 and
        /// draws no icon.
        /// </summary>
        static bool IsValidNode(NetNodeType nodeType, out int index)
        {
            bool valid = false;

            switch (nodeType)
            {
                case NetNodeType.Unit: { valid = true; index = 0; break; }
                case NetNodeType.Namespace: { valid = true; index = 2; break; }
                // Namespace-like kinds and constructors share the namespace icon, index 2.
                case NetNodeType.ClassType: { valid = true; index = 2; break; }
                case NetNodeType.ClassConstructor: { valid = true; index = 2; break; }
                case NetNodeType.Class: { valid = true; index = 3; break; }
                case NetNodeType.Structure: { valid = true; index = cStructImage; break; }
                case NetNodeType.Interface: { valid = true; index = 9; break; }
                case NetNodeType.Enum: { valid = true; index = 6; break; }
                case NetNodeType.Field: { valid = true; index = 8; break; }
                case NetNodeType.ClassMethod: { valid = true; index = 10; break; }
                case NetNodeType.Method: { valid = true; index = 10; break; }
                case NetNodeType.Sub: { valid = true; index = 10; break; }
                case NetNodeType.Delegate: {valid = true; index = 5; break;}
                case NetNodeType.Property: { valid = true; index = cPropImage; break; }
                case NetNodeType.Event: { valid = true; index = 7; break; }
                // Enum fields share the property icon, index 11.
                case NetNodeType.EnumField: { valid = true; index = cPropImage; break; }

                default:
                    valid = false;
                    index = -1;
                    break;
            }

            return valid;
        }

        /// <summary>
        /// Returns the icon offset for a node's access scope. isScopedImage supplies the fallback
        /// when the node has no Scope attribute.
        /// </summary>
        static int ScopeImageIndex(ISyntaxNode node, bool isScopedImage)
        {
            ISyntaxAttribute attriAccessScope = node.FindAttribute(NetNodeType.Scope.ToString());

            if (attriAccessScope != null)
            {
                // Compared in lower case, so "Public" and "public" map alike. Any other scope
                // value falls through to the default offset.
                string scope = attriAccessScope.Value.ToString().ToLower();

                if (scope == "private") return 10;
                else if (scope == "protected") return 20;
                else if (scope == "public") return 30;
            }

            // Units and namespace-like nodes pass false, so without a Scope attribute they keep
            // icons 0 and 2.
            return isScopedImage ? 10 : 0;
        }
        #endregion

        #region ComboBox SelIndexChanged

        void cbMembers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores changes made by UpdateClasses or UpdateMembers while updateCount is above
            // zero. Only a user's selection moves the caret.
            if (updateCount > 0) return;

            if (sender is ComboBox)
            {
                object tag = ((ComboBox)sender).SelectedItem;

                if (tag != null && tag is ISyntaxNode)
                {
                    // Moves the caret to the node's Position, its start in the text.
                    syntaxEdit.MoveTo(((ISyntaxNode)tag).Position); 
                    syntaxEdit.Focus();
                }
            }
        }

        /// <summary>
        /// Mirrors cbMembers_SelectedIndexChanged for the type combo: a user's choice moves the
        /// caret to the type's start.
        /// </summary>
        void cbClasses_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (updateCount > 0) return;

            if (sender is ComboBox)
            {
                object tag = ((ComboBox)sender).SelectedItem;

                if (tag != null && tag is ISyntaxNode)
                {
                    syntaxEdit.MoveTo(((ISyntaxNode)tag).Position);
                    syntaxEdit.Focus();
                }
            }
        }

        #endregion

        void customModelControl1_ItemNodeDoubleClick(object sender, TreeViewEventArgs e)
        {
            if (e.Node is CustomModelTree.ItemNode)
            {
                 Zalrafen.Kernel.Script.ScriptItem sItem = ((CustomModelTree.ItemNode)e.Node).namedItem;


                 // An item already linked to a method in the text is only jumped to. Otherwise,
                 // for compiled languages, a method item's code snippet is inserted into the
                 // Script class.
                 if (!sItem.SourceCodePosition.IsEmpty)
                 {
                     syntaxEdit.MoveTo(sItem.SourceCodePosition);
                     syntaxEdit.Focus();
                     return;
                 }

                 if (scriptSource != null && (scriptSource.Language & ScriptLanguage._Net) != 0)
                 {
                     var sMethodItem = sItem as Zalrafen.Kernel.Script.ScriptMethodEventItem;

                     if (sMethodItem != null && sMethodItem.IsMethod)
                     {
                         // GetCodeSnippet returns the method's source for the current language. A
                         // null snippet inserts nothing.
                         string script = sMethodItem.GetCodeSnippet(scriptSource.Language);
                         ISyntaxParser parser = syntaxEdit.Lexer as ISyntaxParser;

                         if (parser != null && script != null)
                         {
                             IList<ISyntaxNode> nodes = new List<ISyntaxNode>();
                             // Searches the root and its direct children, the same depth
                             // FillClasses uses for the Script class.
                             GetNodeList(ref nodes, parser.SyntaxTree.Root, new NetNodeType[] { NetNodeType.Class }, null, 3);

                             foreach (ISyntaxNode node in nodes)
                                 if (node.Name == "Script")
                                 {
                                     // The snippet goes after the end of the last child node of
                                     // the Script class. A Script class with no children gets
                                     // nothing inserted.
                                     ISyntaxNode lastClass = node.ChildCount > 0 ? node.ChildList[node.ChildCount-1] : null;
                                     if (lastClass == null) break;

                                     Point pos = lastClass.Range.EndPoint;

                                     // prepare a new line
                                     syntaxEdit.MoveTo(pos);
                                     // NewLine at the end point opens a line after the last
                                     // member. InsertBlock then puts the snippet there and leaves
                                     // the caret after it.
                                     syntaxEdit.Source.NewLine();
                                     syntaxEdit.Source.InsertBlock(script);
                                     // pos is where the new line was started. It is both the
                                     // recorded position of the item and the start of the
                                     // selection that SmartFormat reformats; that selection ends
                                     // at the caret after InsertBlock.
                                     sItem.SourceCodePosition = pos;

                                     // format
                                     syntaxEdit.Selection.SetSelection(SelectionType.Stream, pos, syntaxEdit.Source.Position);
                                     syntaxEdit.Selection.SmartFormat();
                                     parser.ReparseText();

                                     // After formatting, the caret goes back from the end of the
                                     // inserted block to its start.
                                     syntaxEdit.Source.Position = sItem.SourceCodePosition;
                                     syntaxEdit.Focus();

                                     break;
                                 }
                         }
                     }
                 }
            }
        }

        void customModelControl1_VisibleChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Returns false only when the user cancels the prompt. It returns true when there is no
        /// source, nothing changed, the user answers No, or after committing. The editor state
        /// serialized as XmlStateInfo is committed with the text, and Init reads it back.
        /// </summary>
        public bool SaveAndExit(bool askForSave)
        {
            if (scriptSource == null) return true;

            // Nothing is saved unless the text or the custom model changed.
            bool save = Modified;

            if(save && askForSave)
            {
                DialogResult result = MessageBox.Show(this,
                    "Do you want to save changes?", "Save Changes",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);

            
                switch(result)
                {
                    // Yes keeps save true and goes on to the commit below.
                    case DialogResult.Yes:      break;
                    case DialogResult.No:       save = false; break;
                    case DialogResult.Cancel:   return false;
                }
            }

            if (!save)
                return true;

            // The editor state is written with XmlSerializer into a string, the form Init reads
            // back through the StateCode request.
            StringWriter writer = new StringWriter();
            XmlStateInfo si = new XmlStateInfo(syntaxEdit);
            XmlSerializer serializer = new XmlSerializer(typeof(XmlStateInfo));
            serializer.Serialize(writer, si);
            string serialState = writer.ToString();

            // Commit receives the current text, the serialized state, and the references and items
            // shown in the panels, so panel edits are saved together with the text.
            scriptSource.Commit(syntaxEdit.Text, serialState, referencesControl1.References, customModelControl1.ScriptItems);

            // Clears both the editor's flag and cmModified.
            Modified = false;

            return true;
        }

        /// <summary>
        /// Backing delegate for CloseByTool. The Save &amp; Exit command raises it after saving, or
        /// at once when there is nothing to save.
        /// </summary>
        EventHandler closeByToolHandler;
        /// <summary>
        /// Hosts subscribe to this event to close the editor when Save &amp; Exit finishes.
        /// </summary>
        public event EventHandler CloseByTool
        {
            add { closeByToolHandler += value; }
            remove { closeByToolHandler -= value; }
        }


        void sandDM_DockControlActivated(object sender, TD.SandDock.DockControlEventArgs e)
        {
            // Custom model shortcuts are enabled only while its dock window is the active one.
            customModelControl1.SetEnableShortcuts(e.DockControl == dockCustomModel);
        }


        /// <summary>
        /// Refreshes the command states whenever the editor's modified flag changes.
        /// </summary>
        void syntaxEdit_ModifiedChanged(object sender, EventArgs e)
        {
            UpdateTools();
        }

        #region Component Designer generated code

        /// <summary>
        /// Only the component container is disposed here; the base class disposes the child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the editor, combo row, toolbar, hidden menu strip, image list and
        /// docked panels, and wires every event handler used above. Layout is suspended while
        /// properties are set and resumed at the end. The Show Errors button starts checked but
        /// invisible.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ScriptEditorControl));
            TD.SandDock.DockingRules dockingRules1 = new TD.SandDock.DockingRules();
            TD.SandDock.DockingRules dockingRules2 = new TD.SandDock.DockingRules();
            TD.SandDock.DockingRules dockingRules3 = new TD.SandDock.DockingRules();
            this.syntaxEdit = new QWhale.Editor.SyntaxEdit(this.components);
            this.sandDM = new TD.SandDock.SandDockManager();
            this.tools = new System.Windows.Forms.ToolStrip();
            this.tsSaveAndExit = new System.Windows.Forms.ToolStripButton();
            this.tsSep0 = new System.Windows.Forms.ToolStripSeparator();
            this.tsUndo = new System.Windows.Forms.ToolStripButton();
            this.tsRedo = new System.Windows.Forms.ToolStripButton();
            this.tsSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsCut = new System.Windows.Forms.ToolStripButton();
            this.tsCopy = new System.Windows.Forms.ToolStripButton();
            this.tsPaste = new System.Windows.Forms.ToolStripButton();
            this.tsSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsFind = new System.Windows.Forms.ToolStripButton();
            this.tsReplace = new System.Windows.Forms.ToolStripButton();
            this.tsSep3 = new System.Windows.Forms.ToolStripSeparator();
            this.tsShowErrors = new System.Windows.Forms.ToolStripButton();
            this.tsCompile = new System.Windows.Forms.ToolStripButton();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.miFile = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileSaveAndExit = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileCompile = new System.Windows.Forms.ToolStripMenuItem();
            this.miFileSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.miFileClose = new System.Windows.Forms.ToolStripMenuItem();
            this.miEdit = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditUndo = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditRedo = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditSep1 = new System.Windows.Forms.ToolStripSeparator();
            this.miEditCut = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditPaste = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditSep2 = new System.Windows.Forms.ToolStripSeparator();
            this.miEditSelectAll = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditFind = new System.Windows.Forms.ToolStripMenuItem();
            this.miEditReplace = new System.Windows.Forms.ToolStripMenuItem();
            this.colErrorLine = new System.Windows.Forms.ColumnHeader();
            this.colErrorColumn = new System.Windows.Forms.ColumnHeader();
            this.colErrorDescription = new System.Windows.Forms.ColumnHeader();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.tableCB = new System.Windows.Forms.TableLayoutPanel();
            this.cbClasses = new System.Windows.Forms.ComboBox();
            this.cbMembers = new System.Windows.Forms.ComboBox();
            this.tabbedDocument1 = new TD.SandDock.TabbedDocument();
            this.documentContainer1 = new TD.SandDock.DocumentContainer();
            this.dockContainer3 = new TD.SandDock.DockContainer();
            this.dockCustomModel = new TD.SandDock.DockableWindow();
            this.dockReferences = new TD.SandDock.DockableWindow();
            this.dockContainer2 = new TD.SandDock.DockContainer();
            this.dockErrors = new TD.SandDock.DockableWindow();
            this.lvErrors = new System.Windows.Forms.ListView();
            this.errColIcon = new System.Windows.Forms.ColumnHeader();
            this.errColLine = new System.Windows.Forms.ColumnHeader();
            this.errColColumn = new System.Windows.Forms.ColumnHeader();
            this.errColText = new System.Windows.Forms.ColumnHeader();
            this.customModelControl1 = new CustomModelControl();
            this.referencesControl1 = new ReferencesControl();
            this.tools.SuspendLayout();
            this.mainMenu.SuspendLayout();
            this.tableCB.SuspendLayout();
            this.tabbedDocument1.SuspendLayout();
            this.documentContainer1.SuspendLayout();
            this.dockContainer3.SuspendLayout();
            this.dockCustomModel.SuspendLayout();
            this.dockReferences.SuspendLayout();
            this.dockContainer2.SuspendLayout();
            this.dockErrors.SuspendLayout();
            this.SuspendLayout();
            // 
            // syntaxEdit
            // 
            this.syntaxEdit.BackColor = System.Drawing.SystemColors.Window;
            this.syntaxEdit.BorderStyle = QWhale.Common.EditBorderStyle.None;
            this.syntaxEdit.Braces.BackColor = System.Drawing.Color.Silver;
            this.syntaxEdit.Braces.BracesOptions = ((QWhale.Editor.TextSource.BracesOptions)(7));
            this.syntaxEdit.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.syntaxEdit.Dock = System.Windows.Forms.DockStyle.Fill;
            this.syntaxEdit.Font = new System.Drawing.Font("Courier New", 10F);
            this.syntaxEdit.Gutter.Options = ((QWhale.Editor.GutterOptions)(27));
            this.syntaxEdit.Location = new System.Drawing.Point(0, 27);
            this.syntaxEdit.Name = "syntaxEdit";
            this.syntaxEdit.Outlining.AllowOutlining = true;
            this.syntaxEdit.Size = new System.Drawing.Size(688, 323);
            this.syntaxEdit.TabIndex = 1;
            this.syntaxEdit.Text = "";
            this.syntaxEdit.SelectionChanged += new System.EventHandler(this.syntaxEdit_SelectionChanged);
            this.syntaxEdit.ModifiedChanged += new System.EventHandler(this.syntaxEdit_ModifiedChanged);
            this.syntaxEdit.SourceStateChanged += new QWhale.Editor.NotifyEvent(this.syntaxEdit_SourceStateChanged);
            // 
            // sandDM
            // 
            this.sandDM.AllowMiddleButtonClosure = false;
            this.sandDM.DockSystemContainer = this;
            this.sandDM.DocumentOverflow = TD.SandDock.DocumentOverflowMode.Scrollable;
            this.sandDM.OwnerForm = null;
            this.sandDM.DockControlActivated += new TD.SandDock.DockControlEventHandler(this.sandDM_DockControlActivated);
            // 
            // tools
            // 
            this.tools.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tools.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsSaveAndExit,
            this.tsSep0,
            this.tsUndo,
            this.tsRedo,
            this.tsSep2,
            this.tsCut,
            this.tsCopy,
            this.tsPaste,
            this.tsSep1,
            this.tsFind,
            this.tsReplace,
            this.tsSep3,
            this.tsShowErrors,
            this.tsCompile});
            this.tools.Location = new System.Drawing.Point(0, 0);
            this.tools.Name = "tools";
            this.tools.Size = new System.Drawing.Size(918, 25);
            this.tools.TabIndex = 3;
            this.tools.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.tools_ItemClicked);
            // 
            // tsSaveAndExit
            // 
            this.tsSaveAndExit.Image = Properties.Resources.disk_blue_ok;
            this.tsSaveAndExit.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsSaveAndExit.Name = "tsSaveAndExit";
            this.tsSaveAndExit.Size = new System.Drawing.Size(90, 22);
            this.tsSaveAndExit.Text = "Save && Close";
            this.tsSaveAndExit.ToolTipText = "Save & Close Editor";
            // 
            // tsSep0
            // 
            this.tsSep0.Name = "tsSep0";
            this.tsSep0.Size = new System.Drawing.Size(6, 25);
            // 
            // tsUndo
            // 
            this.tsUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsUndo.Image = Properties.Resources.undo;
            this.tsUndo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsUndo.Name = "tsUndo";
            this.tsUndo.Size = new System.Drawing.Size(23, 22);
            this.tsUndo.Text = "Undo";
            // 
            // tsRedo
            // 
            this.tsRedo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsRedo.Image = Properties.Resources.redo;
            this.tsRedo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsRedo.Name = "tsRedo";
            this.tsRedo.Size = new System.Drawing.Size(23, 22);
            this.tsRedo.Text = "Redo";
            // 
            // tsSep2
            // 
            this.tsSep2.Name = "tsSep2";
            this.tsSep2.Size = new System.Drawing.Size(6, 25);
            // 
            // tsCut
            // 
            this.tsCut.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsCut.Image = Properties.Resources.cut;
            this.tsCut.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsCut.Name = "tsCut";
            this.tsCut.Size = new System.Drawing.Size(23, 22);
            this.tsCut.Text = "Cut";
            // 
            // tsCopy
            // 
            this.tsCopy.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsCopy.Image = Properties.Resources.copy;
            this.tsCopy.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsCopy.Name = "tsCopy";
            this.tsCopy.Size = new System.Drawing.Size(23, 22);
            this.tsCopy.Text = "Copy";
            // 
            // tsPaste
            // 
            this.tsPaste.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsPaste.Image = Properties.Resources.paste;
            this.tsPaste.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsPaste.Name = "tsPaste";
            this.tsPaste.Size = new System.Drawing.Size(23, 22);
            this.tsPaste.Text = "Paste";
            // 
            // tsSep1
            // 
            this.tsSep1.Name = "tsSep1";
            this.tsSep1.Size = new System.Drawing.Size(6, 25);
            // 
            // tsFind
            // 
            this.tsFind.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsFind.Image = Properties.Resources.find;
            this.tsFind.Name = "tsFind";
            this.tsFind.Size = new System.Drawing.Size(23, 22);
            this.tsFind.Text = "Find ...";
            // 
            // tsReplace
            // 
            this.tsReplace.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsReplace.Image = ((System.Drawing.Image)(resources.GetObject("tsReplace.Image")));
            this.tsReplace.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsReplace.Name = "tsReplace";
            this.tsReplace.Size = new System.Drawing.Size(23, 22);
            this.tsReplace.Text = "Replace ...";
            // 
            // tsSep3
            // 
            this.tsSep3.Name = "tsSep3";
            this.tsSep3.Size = new System.Drawing.Size(6, 25);
            // 
            // tsShowErrors
            // 
            this.tsShowErrors.Checked = true;
            this.tsShowErrors.CheckState = System.Windows.Forms.CheckState.Checked;
            this.tsShowErrors.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsShowErrors.Image = Properties.Resources.show_error;
            this.tsShowErrors.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsShowErrors.Name = "tsShowErrors";
            this.tsShowErrors.Size = new System.Drawing.Size(23, 22);
            this.tsShowErrors.Text = "Show Syntax Errors";
            this.tsShowErrors.Visible = false;
            // 
            // tsCompile
            // 
            this.tsCompile.Image = Properties.Resources.compile;
            this.tsCompile.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsCompile.Name = "tsCompile";
            this.tsCompile.Size = new System.Drawing.Size(64, 22);
            this.tsCompile.Text = "Compile";
            this.tsCompile.ToolTipText = "Test-Compile the current script. The actual Script Node will compile again.";
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "Unit.bmp");
            this.imageList.Images.SetKeyName(1, "");
            this.imageList.Images.SetKeyName(2, "");
            this.imageList.Images.SetKeyName(3, "");
            this.imageList.Images.SetKeyName(4, "");
            this.imageList.Images.SetKeyName(5, "");
            this.imageList.Images.SetKeyName(6, "");
            this.imageList.Images.SetKeyName(7, "");
            this.imageList.Images.SetKeyName(8, "");
            this.imageList.Images.SetKeyName(9, "");
            this.imageList.Images.SetKeyName(10, "");
            this.imageList.Images.SetKeyName(11, "");
            this.imageList.Images.SetKeyName(12, "");
            this.imageList.Images.SetKeyName(13, "");
            this.imageList.Images.SetKeyName(14, "");
            this.imageList.Images.SetKeyName(15, "");
            this.imageList.Images.SetKeyName(16, "");
            this.imageList.Images.SetKeyName(17, "");
            this.imageList.Images.SetKeyName(18, "");
            this.imageList.Images.SetKeyName(19, "");
            this.imageList.Images.SetKeyName(20, "");
            this.imageList.Images.SetKeyName(21, "");
            this.imageList.Images.SetKeyName(22, "");
            this.imageList.Images.SetKeyName(23, "");
            this.imageList.Images.SetKeyName(24, "");
            this.imageList.Images.SetKeyName(25, "");
            this.imageList.Images.SetKeyName(26, "");
            this.imageList.Images.SetKeyName(27, "");
            this.imageList.Images.SetKeyName(28, "");
            this.imageList.Images.SetKeyName(29, "");
            this.imageList.Images.SetKeyName(30, "");
            this.imageList.Images.SetKeyName(31, "");
            this.imageList.Images.SetKeyName(32, "");
            this.imageList.Images.SetKeyName(33, "");
            this.imageList.Images.SetKeyName(34, "");
            this.imageList.Images.SetKeyName(35, "");
            this.imageList.Images.SetKeyName(36, "");
            this.imageList.Images.SetKeyName(37, "");
            this.imageList.Images.SetKeyName(38, "");
            this.imageList.Images.SetKeyName(39, "");
            this.imageList.Images.SetKeyName(40, "");
            this.imageList.Images.SetKeyName(41, "");
            this.imageList.Images.SetKeyName(42, "");
            this.imageList.Images.SetKeyName(43, "error.png");
            this.imageList.Images.SetKeyName(44, "");
            this.imageList.Images.SetKeyName(45, "warning.png");
            this.imageList.Images.SetKeyName(46, "error.bmp");
            this.imageList.Images.SetKeyName(47, "S.png");
            this.imageList.Images.SetKeyName(48, "B.png");
            this.imageList.Images.SetKeyName(49, "F.png");
            this.imageList.Images.SetKeyName(50, "I.png");
            this.imageList.Images.SetKeyName(51, "M.png");
            this.imageList.Images.SetKeyName(52, "METH.png");
            this.imageList.Images.SetKeyName(53, "EV.png");
            // 
            // splitter1
            // 
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.splitter1.Location = new System.Drawing.Point(0, 397);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(918, 3);
            this.splitter1.TabIndex = 5;
            this.splitter1.TabStop = false;
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFile,
            this.miEdit});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Size = new System.Drawing.Size(918, 24);
            this.mainMenu.TabIndex = 6;
            this.mainMenu.Visible = false;
            // 
            // miFile
            // 
            this.miFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miFileOptions,
            this.miFileSaveAndExit,
            this.miFileCompile,
            this.miFileSep2,
            this.miFileClose});
            this.miFile.Name = "miFile";
            this.miFile.Size = new System.Drawing.Size(35, 20);
            this.miFile.Text = "File";
            this.miFile.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.miFile_DropDownItemClicked);
            // 
            // miFileOptions
            // 
            this.miFileOptions.Name = "miFileOptions";
            this.miFileOptions.Size = new System.Drawing.Size(130, 22);
            this.miFileOptions.Text = "Options";
            // 
            // miFileSaveAndExit
            // 
            this.miFileSaveAndExit.Name = "miFileSaveAndExit";
            this.miFileSaveAndExit.Size = new System.Drawing.Size(130, 22);
            this.miFileSaveAndExit.Text = "Save && Exit";
            // 
            // miFileCompile
            // 
            this.miFileCompile.Image = Properties.Resources.compile;
            this.miFileCompile.Name = "miFileCompile";
            this.miFileCompile.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.miFileCompile.Size = new System.Drawing.Size(130, 22);
            this.miFileCompile.Text = "Compile";
            // 
            // miFileSep2
            // 
            this.miFileSep2.Name = "miFileSep2";
            this.miFileSep2.Size = new System.Drawing.Size(127, 6);
            // 
            // miFileClose
            // 
            this.miFileClose.Name = "miFileClose";
            this.miFileClose.Size = new System.Drawing.Size(130, 22);
            this.miFileClose.Text = "Close";
            // 
            // miEdit
            // 
            this.miEdit.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miEditUndo,
            this.miEditRedo,
            this.miEditSep1,
            this.miEditCut,
            this.miEditCopy,
            this.miEditPaste,
            this.miEditSep2,
            this.miEditSelectAll,
            this.miEditFind,
            this.miEditReplace});
            this.miEdit.Name = "miEdit";
            this.miEdit.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Y)));
            this.miEdit.Size = new System.Drawing.Size(37, 20);
            this.miEdit.Text = "Edit";
            this.miEdit.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.miEdit_DropDownItemClicked);
            // 
            // miEditUndo
            // 
            this.miEditUndo.Name = "miEditUndo";
            this.miEditUndo.Size = new System.Drawing.Size(127, 22);
            this.miEditUndo.Text = "Undo";
            // 
            // miEditRedo
            // 
            this.miEditRedo.Name = "miEditRedo";
            this.miEditRedo.Size = new System.Drawing.Size(127, 22);
            this.miEditRedo.Text = "Redo";
            // 
            // miEditSep1
            // 
            this.miEditSep1.Name = "miEditSep1";
            this.miEditSep1.Size = new System.Drawing.Size(124, 6);
            // 
            // miEditCut
            // 
            this.miEditCut.Name = "miEditCut";
            this.miEditCut.Size = new System.Drawing.Size(127, 22);
            this.miEditCut.Text = "Cut";
            // 
            // miEditCopy
            // 
            this.miEditCopy.Name = "miEditCopy";
            this.miEditCopy.Size = new System.Drawing.Size(127, 22);
            this.miEditCopy.Text = "Copy";
            // 
            // miEditPaste
            // 
            this.miEditPaste.Name = "miEditPaste";
            this.miEditPaste.Size = new System.Drawing.Size(127, 22);
            this.miEditPaste.Text = "Paste";
            // 
            // miEditSep2
            // 
            this.miEditSep2.Name = "miEditSep2";
            this.miEditSep2.Size = new System.Drawing.Size(124, 6);
            // 
            // miEditSelectAll
            // 
            this.miEditSelectAll.Name = "miEditSelectAll";
            this.miEditSelectAll.Size = new System.Drawing.Size(127, 22);
            this.miEditSelectAll.Text = "Select All";
            // 
            // miEditFind
            // 
            this.miEditFind.Name = "miEditFind";
            this.miEditFind.Size = new System.Drawing.Size(127, 22);
            this.miEditFind.Text = "Find...";
            // 
            // miEditReplace
            // 
            this.miEditReplace.Name = "miEditReplace";
            this.miEditReplace.Size = new System.Drawing.Size(127, 22);
            this.miEditReplace.Text = "Replace ...";
            // 
            // colErrorLine
            // 
            this.colErrorLine.Text = "Line";
            // 
            // colErrorColumn
            // 
            this.colErrorColumn.Text = "Column";
            // 
            // colErrorDescription
            // 
            this.colErrorDescription.Text = "Description";
            this.colErrorDescription.Width = 300;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Line";
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Column";
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Description";
            this.columnHeader3.Width = 300;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Line";
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Column";
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Description";
            this.columnHeader6.Width = 300;
            // 
            // tableCB
            // 
            this.tableCB.ColumnCount = 2;
            this.tableCB.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableCB.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableCB.Controls.Add(this.cbClasses, 0, 0);
            this.tableCB.Controls.Add(this.cbMembers, 1, 0);
            this.tableCB.Dock = System.Windows.Forms.DockStyle.Top;
            this.tableCB.Location = new System.Drawing.Point(0, 0);
            this.tableCB.Name = "tableCB";
            this.tableCB.RowCount = 1;
            this.tableCB.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableCB.Size = new System.Drawing.Size(688, 27);
            this.tableCB.TabIndex = 10;
            // 
            // cbClasses
            // 
            this.cbClasses.Dock = System.Windows.Forms.DockStyle.Top;
            this.cbClasses.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbClasses.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbClasses.FormattingEnabled = true;
            this.cbClasses.Location = new System.Drawing.Point(0, 3);
            this.cbClasses.Margin = new System.Windows.Forms.Padding(0, 3, 2, 3);
            this.cbClasses.Name = "cbClasses";
            this.cbClasses.Size = new System.Drawing.Size(342, 21);
            this.cbClasses.Sorted = true;
            this.cbClasses.TabIndex = 0;
            this.cbClasses.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.cbClasses_DrawItem);
            this.cbClasses.SelectedIndexChanged += new System.EventHandler(this.cbClasses_SelectedIndexChanged);
            // 
            // cbMembers
            // 
            this.cbMembers.Dock = System.Windows.Forms.DockStyle.Top;
            this.cbMembers.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbMembers.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbMembers.FormattingEnabled = true;
            this.cbMembers.Location = new System.Drawing.Point(346, 3);
            this.cbMembers.Margin = new System.Windows.Forms.Padding(2, 3, 0, 3);
            this.cbMembers.Name = "cbMembers";
            this.cbMembers.Size = new System.Drawing.Size(342, 21);
            this.cbMembers.Sorted = true;
            this.cbMembers.TabIndex = 1;
            this.cbMembers.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.cbMembers_DrawItem);
            this.cbMembers.SelectedIndexChanged += new System.EventHandler(this.cbMembers_SelectedIndexChanged);
            // 
            // tabbedDocument1
            // 
            this.tabbedDocument1.AllowClose = false;
            this.tabbedDocument1.Controls.Add(this.syntaxEdit);
            this.tabbedDocument1.Controls.Add(this.tableCB);
            this.tabbedDocument1.FloatingSize = new System.Drawing.Size(550, 400);
            this.tabbedDocument1.Guid = new System.Guid("a2c42ab0-35e6-4b39-b645-956e4e3ae183");
            this.tabbedDocument1.Location = new System.Drawing.Point(1, 21);
            this.tabbedDocument1.Name = "tabbedDocument1";
            this.tabbedDocument1.Size = new System.Drawing.Size(688, 350);
            this.tabbedDocument1.TabIndex = 0;
            this.tabbedDocument1.Text = "Node Name (C#)";
            // 
            // documentContainer1
            // 
            this.documentContainer1.ContentSize = 200;
            this.documentContainer1.Controls.Add(this.tabbedDocument1);
            this.documentContainer1.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Horizontal, new TD.SandDock.LayoutSystemBase[] {
            ((TD.SandDock.LayoutSystemBase)(new TD.SandDock.DocumentLayoutSystem(new System.Drawing.SizeF(550F, 400F), new TD.SandDock.DockControl[] {
                        ((TD.SandDock.DockControl)(this.tabbedDocument1))}, this.tabbedDocument1)))});
            this.documentContainer1.Location = new System.Drawing.Point(228, 25);
            this.documentContainer1.Manager = this.sandDM;
            this.documentContainer1.Name = "documentContainer1";
            this.documentContainer1.Size = new System.Drawing.Size(690, 372);
            this.documentContainer1.TabIndex = 12;
            // 
            // dockContainer3
            // 
            this.dockContainer3.ContentSize = 224;
            this.dockContainer3.Controls.Add(this.dockCustomModel);
            this.dockContainer3.Controls.Add(this.dockReferences);
            this.dockContainer3.Dock = System.Windows.Forms.DockStyle.Left;
            this.dockContainer3.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Horizontal, new TD.SandDock.LayoutSystemBase[] {
            ((TD.SandDock.LayoutSystemBase)(new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        ((TD.SandDock.DockControl)(this.dockCustomModel)),
                        ((TD.SandDock.DockControl)(this.dockReferences))}, this.dockCustomModel)))});
            this.dockContainer3.Location = new System.Drawing.Point(0, 25);
            this.dockContainer3.Manager = this.sandDM;
            this.dockContainer3.Name = "dockContainer3";
            this.dockContainer3.Size = new System.Drawing.Size(228, 372);
            this.dockContainer3.TabIndex = 8;
            // 
            // dockCustomModel
            // 
            this.dockCustomModel.AllowClose = false;
            this.dockCustomModel.Controls.Add(this.customModelControl1);
            dockingRules1.AllowDockBottom = true;
            dockingRules1.AllowDockLeft = true;
            dockingRules1.AllowDockRight = true;
            dockingRules1.AllowDockTop = true;
            dockingRules1.AllowFloat = false;
            dockingRules1.AllowTab = false;
            this.dockCustomModel.DockingRules = dockingRules1;
            this.dockCustomModel.Guid = new System.Guid("e45057a1-08e4-4552-9dcb-ad6bc9ff70d6");
            this.dockCustomModel.Location = new System.Drawing.Point(0, 18);
            this.dockCustomModel.Name = "dockCustomModel";
            this.dockCustomModel.ShowOptions = false;
            this.dockCustomModel.Size = new System.Drawing.Size(224, 330);
            this.dockCustomModel.TabImage = Properties.Resources.contract;
            this.dockCustomModel.TabIndex = 1;
            this.dockCustomModel.Text = "Custom Model";
            // 
            // dockReferences
            // 
            this.dockReferences.AllowClose = false;
            this.dockReferences.Controls.Add(this.referencesControl1);
            dockingRules2.AllowDockBottom = true;
            dockingRules2.AllowDockLeft = true;
            dockingRules2.AllowDockRight = true;
            dockingRules2.AllowDockTop = true;
            dockingRules2.AllowFloat = false;
            dockingRules2.AllowTab = false;
            this.dockReferences.DockingRules = dockingRules2;
            this.dockReferences.Guid = new System.Guid("86ad5eb4-95fc-4037-a225-e45bb5b715c0");
            this.dockReferences.Location = new System.Drawing.Point(228, 372);
            this.dockReferences.Name = "dockReferences";
            this.dockReferences.ShowOptions = false;
            this.dockReferences.Size = new System.Drawing.Size(224, 330);
            this.dockReferences.TabImage = Properties.Resources._ref;
            this.dockReferences.TabIndex = 0;
            this.dockReferences.Text = "References";
            // 
            // dockContainer2
            // 
            this.dockContainer2.ContentSize = 158;
            this.dockContainer2.Controls.Add(this.dockErrors);
            this.dockContainer2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dockContainer2.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Vertical, new TD.SandDock.LayoutSystemBase[] {
            ((TD.SandDock.LayoutSystemBase)(new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        ((TD.SandDock.DockControl)(this.dockErrors))}, this.dockErrors)))});
            this.dockContainer2.Location = new System.Drawing.Point(0, 400);
            this.dockContainer2.Manager = this.sandDM;
            this.dockContainer2.Name = "dockContainer2";
            this.dockContainer2.Size = new System.Drawing.Size(918, 162);
            this.dockContainer2.TabIndex = 1;
            // 
            // dockErrors
            // 
            this.dockErrors.AllowClose = false;
            this.dockErrors.Controls.Add(this.lvErrors);
            dockingRules3.AllowDockBottom = true;
            dockingRules3.AllowDockLeft = true;
            dockingRules3.AllowDockRight = true;
            dockingRules3.AllowDockTop = true;
            dockingRules3.AllowFloat = false;
            dockingRules3.AllowTab = false;
            this.dockErrors.DockingRules = dockingRules3;
            this.dockErrors.Guid = new System.Guid("91c438d7-fd2d-4c14-bb3b-6c7cdbef2f86");
            this.dockErrors.Location = new System.Drawing.Point(0, 22);
            this.dockErrors.Name = "dockErrors";
            this.dockErrors.ShowOptions = false;
            this.dockErrors.Size = new System.Drawing.Size(918, 116);
            this.dockErrors.TabImage = Properties.Resources.err;
            this.dockErrors.TabIndex = 1;
            this.dockErrors.Text = "Error List";
            // 
            // lvErrors
            // 
            this.lvErrors.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.errColIcon,
            this.errColLine,
            this.errColColumn,
            this.errColText});
            this.lvErrors.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvErrors.FullRowSelect = true;
            this.lvErrors.GridLines = true;
            this.lvErrors.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvErrors.Location = new System.Drawing.Point(0, 0);
            this.lvErrors.MultiSelect = false;
            this.lvErrors.Name = "lvErrors";
            this.lvErrors.OwnerDraw = true;
            this.lvErrors.Size = new System.Drawing.Size(918, 116);
            this.lvErrors.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lvErrors.TabIndex = 6;
            this.lvErrors.UseCompatibleStateImageBehavior = false;
            this.lvErrors.View = System.Windows.Forms.View.Details;
            this.lvErrors.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.lvErrors_DrawColumnHeader);
            this.lvErrors.DoubleClick += new System.EventHandler(this.lvErrors_DoubleClick);
            this.lvErrors.DrawSubItem += new System.Windows.Forms.DrawListViewSubItemEventHandler(this.lvErrors_DrawSubItem);
            // 
            // errColIcon
            // 
            this.errColIcon.Text = "";
            this.errColIcon.Width = 20;
            // 
            // errColLine
            // 
            this.errColLine.Text = "Line";
            // 
            // errColColumn
            // 
            this.errColColumn.Text = "Column";
            // 
            // errColText
            // 
            this.errColText.Text = "Description";
            this.errColText.Width = 300;
            // 
            // customModelControl1
            // 
            this.customModelControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.customModelControl1.ImageList = this.imageList;
            this.customModelControl1.Location = new System.Drawing.Point(0, 0);
            this.customModelControl1.Name = "customModelControl1";
            this.customModelControl1.Size = new System.Drawing.Size(224, 330);
            this.customModelControl1.TabIndex = 0;
            this.customModelControl1.VisibleChanged += new System.EventHandler(this.customModelControl1_VisibleChanged);
            this.customModelControl1.ScriptItemsModified += new System.EventHandler(this.customModelControl1_ScriptItemsModified);
            this.customModelControl1.ItemNodeDoubleClick += new System.Windows.Forms.TreeViewEventHandler(this.customModelControl1_ItemNodeDoubleClick);
            // 
            // referencesControl1
            // 
            this.referencesControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.referencesControl1.Location = new System.Drawing.Point(0, 0);
            this.referencesControl1.Margin = new System.Windows.Forms.Padding(4);
            this.referencesControl1.Name = "referencesControl1";
            this.referencesControl1.Size = new System.Drawing.Size(224, 330);
            this.referencesControl1.TabIndex = 1;
            // 
            // ScriptEditorControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.documentContainer1);
            this.Controls.Add(this.dockContainer3);
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.tools);
            this.Controls.Add(this.mainMenu);
            this.Controls.Add(this.dockContainer2);
            this.Name = "ScriptEditorControl";
            this.Size = new System.Drawing.Size(918, 562);
            this.Load += new System.EventHandler(this.ScriptEditorControl_Load);
            this.tools.ResumeLayout(false);
            this.tools.PerformLayout();
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.tableCB.ResumeLayout(false);
            this.tabbedDocument1.ResumeLayout(false);
            this.documentContainer1.ResumeLayout(false);
            this.dockContainer3.ResumeLayout(false);
            this.dockCustomModel.ResumeLayout(false);
            this.dockReferences.ResumeLayout(false);
            this.dockContainer2.ResumeLayout(false);
            this.dockErrors.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

}
