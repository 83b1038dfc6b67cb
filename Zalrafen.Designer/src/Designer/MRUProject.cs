/*
 * Keeps the designer's list of recently used project files and merges it with .vzp files found by
 * scanning the app data Projects folder. MRUProjects holds the items twice, once in an ordered
 * list and once in a dictionary keyed by full path, and Add, AddAutomatic and Remove keep the two
 * in step. It also records the scanned paths the user removed so later scans skip them. Serialize
 * stores only manually added items plus that removal list; Deserialize buffers the fields, and
 * OnDeserialization builds the items from them. Each MRUProject reads its project file on a
 * background delegate and copies its name, icon and category.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.IO;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting;

using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer 
{
    /// <summary>
    /// Persistent List of MRU Projects.
    /// </summary>
    class MRUProjects : IVSerializable, IDeserializationCallback 
    {
        ArrayList projects;
        Dictionary<string,MRUProject> hash;
        /// <summary>
        /// Holds lower-cased full paths of auto-scanned projects the user removed; it is saved from
        /// version 2 on, so the next Load scan does not bring them back.
        /// </summary>
        ArrayList removedAutomatic;

        public ArrayList Projects
        {
            get { return this.projects; }
        }

        public MRUProjects()
        {
            this.projects=new ArrayList();
            this.hash=new Dictionary<string, MRUProject>();
            this.removedAutomatic=new ArrayList();
        }

        /// <summary>
        /// Tries the stored stream with the first GetStream flag false, then true, and keeps the
        /// first one that deserializes. If both fail it starts empty, and then it adds the scanned
        /// project files.
        /// </summary>
        public static MRUProjects Load() 
        {
            MRUProjects model=null;

            // Try both System and Program
            for (int sysType=0; sysType<2; sysType++) 
            {
                try 
                {
                    using (Stream stream=DesignIO.GetStream(sysType==1, false, DesignIO.StdStorage.MRUProjects)) 
                    {
                        VBinaryFormatter bf=new VBinaryFormatter();
                        model=(MRUProjects)bf.Deserialize(stream);
                    }

                    // Stops after the first success; an exception skips this break, so the other
                    // storage is tried.
                    break;
                } 
                catch (Exception) { }
            }

            // Nothing found, create new!
            if (model==null) 
            {
                model=new MRUProjects();
            }

            // Get Projects from automatic directory
            try 
            {
                // Each file found is added with force false, so paths in removedAutomatic stay
                // out; a failure on one file or on the whole scan is ignored.
                foreach (string s in RepositoryManager.GetFiles(Path.Combine(IOConstants.ZALRAFEN_APP_DATA_PATH, "Projects"), "*.vzp", true)) 
                {
                    try 
                    {
                        model.AddAutomatic(s, false);
                    }
                    catch 
                    {
                    }
                }
            }
            catch 
            {
            }

            return model;
        }

        /// <summary>
        /// Errors are swallowed, so a failed save leaves whatever was stored before.
        /// </summary>
        public void Save() 
        {
            try 
            {
                using (Stream stream=DesignIO.GetStream(false, true, DesignIO.StdStorage.MRUProjects))
                {
                    VBinaryFormatter bf=new VBinaryFormatter();
                    bf.Serialize(stream, this);
                }
            } 
            catch 
            {
            }
        }

        /// <summary>
        /// Returns the distinct, non-blank categories in sorted order, e.g. "Tools", "", "Games",
        /// "Tools" gives {"Games", "Tools"}. Matching is exact, so "tools" and "Tools" would both
        /// appear.
        /// </summary>
        public String[] GetCategories(bool includeAutoScannedProjects) 
        {
            List<String> cats=new List<string>();
            foreach (MRUProject p in this.projects) 
            {
                if ((!p.isAutomatic) || includeAutoScannedProjects) 
                {
                    String s=p.Category;
                    if (s!=null && s.Trim()!=String.Empty && !cats.Contains(s))
                        cats.Add(s);
                }
            }
            
            //Sort
            cats.Sort();
            
            // Return Array
            return cats.ToArray();
        }


        /// <summary>
        /// Returns null for a path the user removed unless force is true; with force it re-adds the
        /// path and clears the removal mark. It also marks an existing manual entry automatic,
        /// which drops it from Serialize.
        /// </summary>
        public MRUProject AddAutomatic(String path, bool force)
        {
            if ((!force) && this.removedAutomatic.Contains(path.ToLower()))
                return null;

            MRUProject p=Add(path);
            this.removedAutomatic.Remove(path.ToLower());
            p.isAutomatic=true;
            return p;
        }

        /// <summary>
        /// Normalizes to a full path so relative and absolute forms share one entry. An existing
        /// entry is returned unchanged; a new one starts loading its file in the constructor.
        /// </summary>
        public MRUProject Add(String path)
        {
            path=System.IO.Path.GetFullPath(path);
            MRUProject p;
            if (!this.hash.TryGetValue(path, out p)) 
            {
                p=new MRUProject(path);
                this.projects.Add(p);
                this.hash.Add(path, p);
            }
            this.removedAutomatic.Remove(path.ToLower());
            return p;
        }

        /// <summary>
        /// Unknown paths are a no-op; both collections lose the entry together.
        /// </summary>
        public void Remove(String path)
        {
            path=System.IO.Path.GetFullPath(path);
            MRUProject p;
            if (this.hash.TryGetValue(path, out p)) 
            {
                this.projects.Remove(p);
                this.hash.Remove(path);

                // Only automatic entries are remembered, since manual ones never come back by
                // themselves.
                if (p.isAutomatic && (!this.removedAutomatic.Contains(path.ToLower())))
                    this.removedAutomatic.Add(path.ToLower());
            }
        }


        #region IVSerializable Member
        /// <summary>
        /// The layout is version 2, a count, seven fields per item, then the removed count and
        /// paths. Deserialize must read it in the same order.
        /// </summary>
        public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            serializer.WriteVersion(2);

            //Only write the items that were not automatically scanned
            int cnt=0;
            // The count is written before the items, so it needs its own pass with the same
            // isAutomatic filter as the writing loop.
            foreach (MRUProject p in this.projects)
            {
                if (!p.isAutomatic)
                    ++cnt;
            }
            serializer.Write(cnt);
            foreach (MRUProject p in this.projects)
            {
                if (!p.isAutomatic)
                {
                    serializer.Write(p.NormalImage);
                    serializer.Write(p.BlurImage);
                    serializer.Write(p.Category);
                    serializer.Write(p.Text1);
                    serializer.Write(p.Text2);
                    serializer.Write(p.Text3);
                    serializer.Write(p.Text4);
                }
            }

            //Save Removed Scanned Projects
            serializer.Write(this.removedAutomatic.Count);
            foreach (string s in this.removedAutomatic)
                serializer.Write(s);
        }

        
        /// <summary>
        /// These buffers hold the deserialized fields until OnDeserialization builds MRUProject
        /// items from them.
        /// </summary>
        int _cnt;
        Image[] _img;
        Image[] _imgB;
        string[] _cat;
        string[] _txt1;
        string[] _txt2;
        string[] _txt3;
        string[] _txt4;

        public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            // Version 1 data has no removal list, so removedAutomatic stays empty when v is below
            // 2.
            byte v=deserializer.ReadVersion(2);

            _cnt=deserializer.ReadInt32();
            _img=new Image[_cnt];
            _imgB=new Image[_cnt];
            _cat=new string[_cnt];
            _txt1=new string[_cnt];
            _txt2=new string[_cnt];
            _txt3=new string[_cnt];
            _txt4=new string[_cnt];

            for (int i=0; i<_cnt; ++i)
            {
                _img[i]= (Image)deserializer.ReadObject();
                _imgB[i]=(Image)deserializer.ReadObject();
                _cat[i]= deserializer.ReadString();
                _txt1[i]=deserializer.ReadString();
                _txt2[i]=deserializer.ReadString();
                _txt3[i]=deserializer.ReadString();
                _txt4[i]=deserializer.ReadString();
            }
            this.removedAutomatic=new ArrayList();
            if (v>=2) 
            {
                int cnt=deserializer.ReadInt32();
                for (int i=0; i<cnt; ++i)
                    this.removedAutomatic.Add(deserializer.ReadString());
            }
        }

        /// <summary>
        /// Keys are the stored Text4 paths as written, not normalized again; a repeated path in the
        /// data makes Dictionary.Add throw.
        /// </summary>
        public void OnDeserialization(object sender)
        {
            //Create Collection
            this.projects=new ArrayList();
            this.hash=new Dictionary<string, MRUProject>();

            for (int i=0; i<_cnt; ++i)
            {
                MRUProject project=new MRUProject(_img[i], _imgB[i], _cat[i], _txt1[i], _txt2[i], _txt3[i], _txt4[i]);
                this.projects.Add(project);
                this.hash.Add(project.Path, project);
            }

            // Drops the buffers so the images and strings are not held twice.
            _cnt=0;
            _img=null;
            _imgB=null;
            _cat=null;
            _txt1=null;
            _txt2=null;
            _txt3=null;
            _txt4=null;
        }
        #endregion
    } 




    class MRUProject : BarBrowserItem 
    {
        String category; 

        public System.Version AssemblyVersion
        {
            get { return this.assemblyVersion; }
        }

        public ProjectFile projectFile;
        System.Version assemblyVersion;
        string loadErrorMessage;

        /// <summary>
        /// Set by MRUProjects.AddAutomatic; automatic entries are left out of Serialize.
        /// </summary>
        internal bool isAutomatic = false;
        
        public Image Icon
        {
            get { return this.NormalImage; }
        }
        
        public string Category
        {
            get { return this.category; }
        }

        public string Name
        {
            get { return this.Text1; }
        }

        public string Copyright
        {
            get { return this.Text2; }
        }

        public string Publisher
        {
            get { return this.Text3; }
        }

        public string Path
        {
            get { return this.Text4; }
            set { this.Text4=value; }
        }

        public MRUProject (String path)
        {
            // Path must be set before LoadProject, which opens it.
            this.Path=path;
            this.Text="TEXT";

            LoadProject();
        }

        /// <summary>
        /// Restores the cached images and texts from storage so the item can be shown even if the
        /// file no longer opens; LoadProject then refreshes them when it can read the file.
        /// </summary>
        internal MRUProject(Image image, Image imageB, string cat, string t1, string t2, string t3, string t4) 
        {
            this.normalImage=image;
            this.blurImage=imageB;
            this.category=cat;
            this.Text1=t1;
            this.Text2=t2;
            this.Text3=t3;
            this.Text4=t4;

            LoadProject();
        }

        public void LoadProject()
        {
            EventHandler bp=new EventHandler(LoadProjectASync);
            // Runs LoadProjectASync on a thread-pool thread and waits at most 250 ms. A fast load
            // finishes before the constructor returns; a slow one updates the fields later and
            // repaints the TreeView.
            IAsyncResult async=bp.BeginInvoke(this, EventArgs.Empty, null, null);
            async.AsyncWaitHandle.WaitOne(250, false);
        }

        private void LoadProjectASync(object sender, EventArgs e)
        {
			try 
			{
				// Resetting first means a failed reload leaves projectFile null and Available
				// false.
				this.projectFile=null;
				this.loadErrorMessage=null;
				try 
				{
					using (System.IO.FileStream stream=System.IO.File.OpenRead(this.Path)) 
					{
						this.projectFile=ProjectFile.FromStream(stream, out this.assemblyVersion);
						CopyFromProjectFile();
					}
				} 
				catch (Exception ex) 
				{
					// Keeps the failure text; projectFile stays null.
					this.loadErrorMessage=ex.Message;
				}

				this.Available=this.projectFile != null ;
                // Repaints so a load that finishes after the 250 ms wait still shows its result.
                if (this.TreeView != null)
				    this.TreeView.Invalidate();
			} 
			catch
			{
			}

        }

        /// <summary>
        /// Requires a loaded projectFile. Is2006 is true for assembly version 1.5 and false for
        /// 2.0.
        /// </summary>
        public void CopyFromProjectFile()
        {
            this.NormalImage=this.projectFile.Config.General.Icon;
            this.Text1=this.projectFile.Config.General.Name;
            this.Text2=this.projectFile.Config.General.Copyright;
            this.Text3=this.projectFile.Config.General.Author;
            this.category=this.projectFile.Config.General.Category;

            this.Is2006=this.assemblyVersion<new Version(2, 0);
        }
        
    }
}
