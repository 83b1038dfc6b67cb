/*
 * Serves shape editing to remote clients through .NET Remoting. The service and each shape wrapper
 * return null from InitializeLifetimeService, so their leases never expire. GetCurrentShapes walks
 * the components of every scene and wraps each shape that also reports its disposal state. Most
 * calls on a wrapper whose shape has since been disposed then fail with ObjectDisposedException
 * instead of reaching it. Shape data is kept as one .vsh file per shape id in a SystemShapes
 * folder under the application data path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;

using Zalrafen.OSC;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
	/// <summary>
	/// This is our Remote-Class over .NET-Remoting.
	/// </summary>
    public sealed class VRemoteShaping : MarshalByRefObject, ISolbeDoremoteShaping, IDisposable
    {
        /// <summary>
        /// Reads and writes lock the instance; assigning the same renderer again returns early.
        /// </summary>
        internal Gfx.VRenderer Renderer
        {
            get
            {
                lock (this)
                {
                    return renderer;
                }
            }
            set
            {
                lock (this)
                {
                    if (value == renderer)
                        return;

                    renderer = value;                    
                }
            }
        }
        private Gfx.VRenderer renderer;

        #region Implementation of ISolbeDoremoteShaping

        /// <summary>
        /// Always true, so a client can test the connection.
        /// </summary>
        bool ISolbeDoremoteShaping.Ping()
        {
            return true;
        }
        
        /// <summary>
        /// Handed out as is through TestPatternNames.
        /// </summary>
        static string[] testPatternNames = new string[]
        {
            "CB100V",
            "CB100H",
            "GammaV",
            "GammaH",
            "GridHV",
            "GridDIA",
            "RGB",
            "GammaHV"
        };
        
        string[] ISolbeDoremoteShaping.TestPatternNames { get { return testPatternNames; } }
        
        string ISolbeDoremoteShaping.MachineName { get { return Zalrafen.Kernel.Sys.MachineConfig.CONFIG.General.Name; } }

        System.Version ISolbeDoremoteShaping.Version { get { return typeof(VRemoteShaping).Assembly.GetName().Version; } }

        class VRemoteShape : MarshalByRefObject, IZalrafenShape
        {
            IZalrafenShape shape;
            IDisposableEx disposableEx;

            /// <summary>
            /// shape must also implement IDisposableEx or the cast throws; GetCurrentShapes only
            /// passes such objects.
            /// </summary>
            public VRemoteShape(IZalrafenShape shape)
            {
                this.shape = shape;
                this.disposableEx = (IDisposableEx)shape;
            }
            

            void IZalrafenShape.LoadSystemShape()
            {
                if (disposableEx.IsDisposed) throw new ObjectDisposedException("Shape");

                shape.LoadSystemShape();
            }


            string IZalrafenShape.ID
            {
                get
                {
                    if (disposableEx.IsDisposed) throw new ObjectDisposedException("Shape");
                    return shape.ID;
                }
            }

            bool IZalrafenShape.WireframeTest
            {
                get
                {
                    if (disposableEx.IsDisposed) throw new ObjectDisposedException("Shape");
                    return shape.WireframeTest;
                }
                set
                {
                    if (disposableEx.IsDisposed) throw new ObjectDisposedException("Shape");
                    shape.WireframeTest = value;
                }
            }

            void IZalrafenShape.SetTestPattern(string name)
            {
                shape.SetTestPattern(name);
            }
            
            VShapeData IZalrafenShape.ShapeData
            {
                get
                {
                    if (disposableEx.IsDisposed) throw new ObjectDisposedException("Shape");
                    return shape.ShapeData;
                }
                set
                {
                    if (disposableEx.IsDisposed) throw new ObjectDisposedException("Shape");
                    shape.ShapeData = value;
                }
            }

            void IZalrafenShape.SaveSystemShape()
            {
                if (disposableEx.IsDisposed) throw new ObjectDisposedException("Shape");
                shape.SaveSystemShape();
            }

            /// <summary>
            /// An infinite lease keeps a client's reference valid while the server runs.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty array when there are no shapes, but null when any step throws.
        /// </summary>
        IZalrafenShape[] ISolbeDoremoteShaping.GetCurrentShapes()
        {
            try
            {
                Sys.ISceneHandle[] Scenes = Sys.SceneUserBase.GetAllScenes(Sys.SceneUserType.Any, true);
                List<IZalrafenShape> result = new List<IZalrafenShape>();

                for (int i = 0; i < Scenes.Length; ++i)
                {
                    foreach (object o in Scenes[i].Scene.Components)
                    {
                        if (o is IZalrafenShape && o is IDisposableEx)
                            result.Add(new VRemoteShape(((IZalrafenShape)o)));
                    }
                }

                return result.ToArray();
            }
            catch { }

            return null;
        }

        #endregion

        #region Shape Storage

        /// <summary>
        /// Builds SystemShapes/&lt;id&gt;.vsh under the app data path; ChangeExtension replaces an
        /// extension already in id, so "a.b" maps to "a.vsh". The folder is created only for
        /// writing.
        /// </summary>
        static string GetFilename(string id, bool forWrite)
        {
            string shapeDir = Path.Combine(
                IOConstants.ZALRAFEN_APP_DATA_PATH, 
                "SystemShapes");

            if (forWrite && !Directory.Exists(shapeDir))
                Directory.CreateDirectory(shapeDir);

            string outFile = Path.Combine(shapeDir, id);

            return Path.ChangeExtension(outFile, ".vsh");
        }

        public static void SaveVShapeData(string id, VShapeData shapeData)
        {
            // File.Create overwrites an existing file for the same id.
            using (FileStream f = File.Create(GetFilename(id, true)))
                shapeData.ToStream(f);
        }

        public static VShapeData LoadVShapeData(string id)
        {
            // Throws when no file exists for id, since reading never creates the folder or file.
            using(FileStream f = File.OpenRead(GetFilename(id, false)))
                return VShapeData.CreateFromStream(f);
        }

        #endregion


        #region Dispose

        ~VRemoteShaping() { Dispose(false); }

        /// <summary>
        /// Releases resources associated with this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool isDisposed = false;
        /// <summary>
        /// Only sets the flag; nothing is released here.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Same infinite lease as the shape wrappers.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
