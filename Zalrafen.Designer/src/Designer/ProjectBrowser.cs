/*
 * Shows a modal project picker built on a most-recently-used project list, with one tab per
 * project category. BrowseProject loads the list, rebuilds the tabs through UpdateMRU and shows
 * the dialog. While it is open, the click handlers store the chosen result and path in fields, and
 * BrowseProject returns them once the dialog closes. UpdateCurrentTab refills the list view with
 * the projects of the selected tab and sizes the tabs and the view. Close and properties clicks on
 * a list entry reach ctxMenu_Click with the strings "CLOSE" and "PROPS" as sender.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

using SD = TD.SandDock;

namespace Zalrafen.Designer
{
    /// <summary>
    /// Result of BrowseProject; only Open comes with a project path.
    /// </summary>
    public enum ProjectBrowserResult
    {
        Cancel,
        New,
        Open
    }

    internal partial class ProjectBrowser : Form
    {
        /// <summary>
        /// Created in ProjectBrowser_Load from the form font and used only for the rich tooltip;
        /// null before Load.
        /// </summary>
        Font boldFont = null;
        Font boldFontLarge = null;
        /// <summary>
        /// Reset by BrowseProject and set by ctxMenu_Click while the dialog is shown.
        /// </summary>
        ProjectBrowserResult result;
        string projectPath;
        /// <summary>
        /// Maps a lower-cased category name to its tab page, so categories that differ only in case
        /// share one tab.
        /// </summary>
        Hashtable pages = new Hashtable();
        /// <summary>
        /// Generation counter; UpdateMRU stamps each tab still in use with it and removes tabs that
        /// carry an older stamp.
        /// </summary>
        int tabGen;
        /// <summary>
        /// Null until BrowseProject runs, which is why UpdateMRU and UpdateCurrentTab check it.
        /// </summary>
        MRUProjects mru;

        public ProjectBrowser()
        {
            InitializeComponent();

            this.tabs.Renderer = Zalrafen.Kernel.ZalrafenStyle.TabRenderer;
            this.tabs.BackColor = Zalrafen.Kernel.ZalrafenStyle.TabContainerBackground;
            this.browser.BackColor = Zalrafen.Kernel.ZalrafenStyle.TabPageBackground;

            BackColor = Zalrafen.Kernel.ZalrafenStyle.TabContainerBackground;
            ForeColor = Zalrafen.Kernel.ZalrafenStyle.DefaultForeColor;

            this.browser.View.AfterSelect += new EventHandler( View_AfterSelect );
            this.browser.View.DoubleClick += new EventHandler(View_DoubleClick);
            this.browser.View.Click += new EventHandler( View_Click );
            this.browser.HotChanged += new EventHandler(browser_HotChanged);

            // No node is selected yet, so this leaves the Ok button disabled.
            UpdateButtonStates( );
        }

        #region Public Methods

        public ProjectBrowserResult BrowseProject(IWin32Window parentForm, out string projectPath)
        {
            this.result = ProjectBrowserResult.Cancel;
            this.projectPath = null;

            // If Load returns null, an empty list is used so the rest of the dialog always has a
            // list to work with.
            mru = MRUProjects.Load( );
            if( mru == null )
                mru = new MRUProjects( );

            UpdateMRU( );

            // Blocks until the form closes; the result and path are set by the handlers during
            // this call.
            this.ShowDialog( parentForm );

            projectPath = this.projectPath;

            return this.result;
        }


        /// <summary>
        /// Mark and sweep over the tabs: each category still in use gets the new tabGen stamp, then
        /// stale tabs are removed. Example: tabs Games and Tools, tabGen goes from 3 to 4, and only
        /// Games still has projects, so Tools keeps stamp 3 and is removed.
        /// </summary>
        private void UpdateMRU()
        {
            tabGen++;

            if( mru != null )
            {
                // Add/Update Tabs to reflect current Projects
                foreach( MRUProject prj in mru.Projects )
                {
                    string name = prj.Category;
                    // A null or empty category falls into the default tab, matching the same rule
                    // in UpdateCurrentTab.
                    if( name == null || name == "" )
                        name = "My Projects";

                    string lc = name.ToLower( );
                    SD.TabPage tab = ( SD.TabPage )pages[ lc ];

                    if( tab == null )
                    {
                        tab = new SD.TabPage(name);
                        pages.Add( lc, tab );
                        this.tabs.TabPages.Add( tab );
                    }

                    tab.Tag = tabGen;
                }
            }


            // Remove Tabs which are no longer required
            for( int i = this.tabs.TabPages.Count - 1; i >= 0; --i )
            {
                // The loop runs from the end so that RemoveAt does not shift pages not yet
                // visited; pages whose Tag is not an int were not created here and are left alone.
                if( this.tabs.TabPages[i].Tag is int )
                {
                    int n = ( int )this.tabs.TabPages[i].Tag;
                    if( n != tabGen )
                    {
                        // The key is the tab text lower-cased, which is the same key used when the
                        // tab was added.
                        pages.Remove( this.tabs.TabPages[i].Text.ToLower( ) );
                        this.tabs.TabPages.RemoveAt( i );
                    }
                }
            }

            UpdateCurrentTab( );
        }

        private void UpdateCurrentTab( )
        {
            SD.TabPage selTab = this.tabs.SelectedPage;

            this.browser.View.BeginUpdate( );

            try
            {
                // The selection is kept across the rebuild by matching on Path after the nodes are
                // cleared and re-added.
                MRUProject hot = this.browser.View.SelectedNode as MRUProject;

                this.browser.View.Nodes.Clear( );

                if( this.mru != null )
                {

                    foreach( MRUProject mp in this.mru.Projects )
                    {
                        string category = mp.Category;
                        if( category == null || category == "" )
                            category = "My Projects";

                        // Compared case-insensitively, consistent with the lower-cased keys in
                        // pages.
                        if( category.ToLower( ) == selTab.Text.ToLower( ) )
                            this.browser.View.Nodes.Add( mp );
                    }

                    if( hot != null )
                    {
                        foreach( MRUProject mp in this.browser.View.Nodes )
                        {
                            if( hot.Path == mp.Path )
                            {
                                this.browser.View.SelectedNode = mp;
                                break;
                            }
                        }
                    }
                }

                // Tabs sit under the label and get only the strip height plus 20; the browser
                // fills the rest above the button panel. Example: label 30, strip 24 so th is 25,
                // panel 29, client height 551, which puts the browser at y 55 with height
                // 551-25-29-30 = 467.
                int th = this.tabs.TabStripBounds.Height + 1;
                int hh = this.panel1.Height;
                int lh = this.label1.Height;
                int cx = this.ClientSize.Height;

                this.tabs.Bounds = new Rectangle(0, lh, this.ClientSize.Width, th + 20);
                this.browser.Bounds = new Rectangle(0, th + lh, this.ClientSize.Width, cx - th - hh - lh);
            }
            finally
            {
                // In finally so the view resumes painting even if filling or layout throws.
                this.browser.View.EndUpdate( );
            }
        }

        /// <summary>
        /// Ok is enabled only when the selected node is a project that loaded successfully
        /// (Available).
        /// </summary>
        private void UpdateButtonStates()
        {
            MRUProject hot = this.browser.View.SelectedNode as MRUProject;
            
            this.btOk.Enabled = ( hot != null && hot.Available );
        }

        /// <summary>
        /// Loads the stored list from scratch, adds and saves the path, then rebuilds the tabs.
        /// </summary>
        public void AddProject( string path )
        {
            MRUProjects projs = MRUProjects.Load();
            if( projs == null )
                projs = new MRUProjects();
            projs.Add(path);
            projs.Save();

            UpdateMRU();
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Dispatches on sender: the strings "PROPS" and "CLOSE" come from View_Click, the rest are
        /// the bottom buttons.
        /// </summary>
        private void ctxMenu_Click(object sender, EventArgs e)
        {
            if( sender.Equals( "PROPS" ) )
            {
                MRUProject hot = this.browser.View.SelectedNode as MRUProject;

                if( hot != null && hot.Available )
                {
                    // Open properties editor and get new project file
                    if( hot.projectFile.UriManager == null )
                        hot.projectFile.Initialize( Path.GetDirectoryName( hot.Path ) );

                    // The project file is rewritten only when the properties editor returns true.
                    if( Global.ProjectManager.EditProjectProperties( this, hot.projectFile ) )
                    {
                        try
                        {
                            // write out new project file
                            ProjectManager.BackupProjectFile( hot.AssemblyVersion, hot.Path );
                            // A backup is made first because File.Create truncates the existing
                            // project file.
                            using( FileStream pfs = File.Create( hot.Path ) )
                                hot.projectFile.ToStream( pfs );

                            // Reloads the entry and rebuilds the tabs, since an edited category
                            // can move the project to another tab.
                            hot.LoadProject( );
                            this.UpdateMRU( );
                        }
                        catch( Exception ex )
                        {
                            // On failure the error is logged with a popup and the dialog stays
                            // open.
                            Zalrafen.Kernel.VLog.Error( "Project", "Error Saving Project", ex, Zalrafen.Kernel.VPopup.Always );
                        }
                    }
                }
            }
            else if( sender.Equals( "CLOSE" ) )
            {
                MRUProject hot = this.browser.View.SelectedNode as MRUProject;

                if( this.mru != null && hot != null )
                {
                    // Removes the entry from the recent list only and saves it; the project files
                    // are not touched.
                    this.mru.Remove( hot.Path );
                    this.mru.Save( );
                    this.UpdateMRU( );
                }
            }
            else if( sender == this.btOk )
            {
                // No DialogResult is set here: the button's own DialogResult of OK closes the
                // form.
                result = ProjectBrowserResult.Open;

                MRUProject hot = this.browser.View.SelectedNode as MRUProject;

                if( hot != null )
                    this.projectPath = hot.Path;

            }
            else if( sender == this.btNew )
            {
                result = ProjectBrowserResult.New;
                // Closes the dialog with a New result; projectPath stays null.
                this.DialogResult = DialogResult.OK;
            }
            else if( sender == this.btOpen )
            {
                // A null return leaves the dialog open with nothing changed.
                string pn = Zalrafen.Designer.Shared.UseFileDialogs.SelectProject( );
                if( pn != null )
                {
                    this.result = ProjectBrowserResult.Open;
                    this.projectPath = pn;

                    this.DialogResult = DialogResult.OK;
                }
            }
        }

        private void tabs_SelectedPageChanged(object sender, EventArgs e)
        {
            UpdateCurrentTab();
        }

        private void ProjectBrowser_Layout(object sender, LayoutEventArgs e)
        {

        }

        /// <summary>
        /// Shows a plain tooltip over the close or properties hotspot and a rich super tooltip over
        /// a project entry; clearing the other tooltip each time keeps only one of them showing.
        /// </summary>
        private void browser_HotChanged(object sender, EventArgs e)
        {
            this.superToolTip.InitialDelay = 1000;
            this.superToolTip.Hide( );

            if( browser.HotItem == null )
            {
                toolTip1.SetToolTip( this.browser.View, null );
                this.superToolTip.SetToolTip( this.browser.View, null );
                return;
            }

            this.superToolTip.SetToolTip( this.browser.View, null );

            if( this.browser.HotClose )
            {
                toolTip1.SetToolTip( this.browser.View, "Remove project from list.\nThis does NOT delete the project data, the project\ncan still be opened by using the browse button." );
            }
            else if( this.browser.HotProps )
            {
                toolTip1.SetToolTip( this.browser.View, "Edit project properties" );
            }
            else
            {
                MRUProject hot = this.browser.HotItem as MRUProject;

                if( hot != null )
                {
                    Syncfusion.Windows.Forms.Tools.ToolTipInfo tip = new Syncfusion.Windows.Forms.Tools.ToolTipInfo();

                    tip.Header.Text = hot.Text;
                    tip.Header.Font = this.boldFontLarge;
                    tip.Footer.Font = this.boldFont;
                    tip.Separator = true;

                    tip.Body.Image = hot.Icon;

                    // Loaded projects show their configured name, path and optional description;
                    // the others show the path and a load-failure text on a gray background.
                    if( hot.Available )
                    {
                        tip.BackColor = Color.FromArgb( 255, 255, 213, 165 );
                        tip.Header.Text = hot.projectFile.Config.General.Name;
                        tip.Footer.Text = "Double click to open the project";

                        StringBuilder sb = new StringBuilder();

                        sb.AppendFormat( "{0}", hot.Path );

                        // The description is appended only when non-empty, so there is no blank
                        // trailing paragraph.
                        if( hot.projectFile.Config.Description.Description != "" )
                            sb.AppendFormat("\n\n{0}", hot.projectFile.Config.Description.Description);

                        tip.Body.Text = sb.ToString();
                    }
                    else
                    {
                        tip.BackColor = Color.Gray;

                        tip.Body.Text = string.Format(
                                                    "{0}\n\n" +
                                                    "Project could not be loaded.\n" +
                                                    "Either the file doesn't exist,\n" +
                                                    "a network path is not available or the file is corrupt.", hot.Path);
                        tip.Footer.Text = "Click the X button to remove this entry from list";
                    }

                    // Hidden before the new content is assigned so an already visible tip does not
                    // keep its old text.
                    this.superToolTip.MaxWidth = this.Width * 2;
                    this.superToolTip.UseFading = default( Syncfusion.Windows.Forms.Tools.SuperToolTip.FadingType );
                    this.superToolTip.Hide( );
                    this.superToolTip.ToolTipDuration = 0;
                    this.superToolTip.SetToolTip( this.browser.View, tip );

                    this.toolTip1.SetToolTip( this.browser.View, null );
                }
            }
        }

        private void tabs_SizeChanged(object sender, EventArgs e)
        {
            Console.WriteLine(this.tabs.Size);
        }

        /// <summary>
        /// Selecting a project that is not available retries loading it, then Ok is re-evaluated
        /// against the new Available state.
        /// </summary>
        void View_AfterSelect( object sender, EventArgs e )
        {
            MRUProject mru = this.browser.View.SelectedNode as MRUProject;

            if( mru != null && !mru.Available )
                mru.LoadProject( );

            UpdateButtonStates( );
        }

        /// <summary>
        /// The CloseHot and PropsHot flags of the selected node decide whether a click acts on a
        /// hotspot; a click anywhere else only selects the node.
        /// </summary>
        void View_Click( object sender, EventArgs e )
        {
            MRUProject hot = this.browser.View.SelectedNode as MRUProject;

            if( hot == null )
                return;

            if( hot.CloseHot )
                 ctxMenu_Click("CLOSE", EventArgs.Empty);
            else if( hot.PropsHot )
                ctxMenu_Click("PROPS", EventArgs.Empty);
        }

        /// <summary>
        /// Opens the project only when Ok is enabled and the double-click was not on a hotspot.
        /// DialogResult is set by hand because no real button click takes place.
        /// </summary>
        void View_DoubleClick( object sender, EventArgs e )
        {
            if( this.btOk.Enabled )
            {
                MRUProject hot = this.browser.View.SelectedNode as MRUProject;

                if( hot == null )
                    return;

                if( hot.CloseHot || hot.PropsHot )
                    return;

                this.ctxMenu_Click( this.btOk, e );
                this.DialogResult = this.btOk.DialogResult;
            }
        }

        #endregion

        /// <summary>
        /// The fonts depend on the form font, so they are made here; boldFontLarge is 1.5 times the
        /// size but not bold, e.g. 8.25 becomes 12.375. UpdateCurrentTab runs again so the list and
        /// layout use the form's size at load.
        /// </summary>
        private void ProjectBrowser_Load(object sender, EventArgs e)
        {
            this.boldFont = new Font(this.Font, FontStyle.Bold);
            this.boldFontLarge = new Font(this.Font.FontFamily, this.Font.Size * 1.5f);
            UpdateCurrentTab();

            this.browser.Focus( );
        }

        /// <summary>
        /// Hides the super tooltip so it does not stay on screen after the dialog closes.
        /// </summary>
        private void ProjectBrowser_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.superToolTip.Hide();
        }
    }
}
