using System;
using System.ComponentModel;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Help Attribute adding a simple description info by project and scene
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class HelpSceneAttribute : HelpAttribute
    {
        /// <summary>
        /// Creation time sorting offset for the selection list
        /// </summary>
        public override int Sort { get { return 10; } }

        public override string SelectionLabel { get { return Description; } }
        public override string SelectionHint { get { return Scene; } }

        /// <summary>
        /// Public and writable. The two-argument constructor reads HELP5 when it runs, so changing
        /// it affects attributes created afterwards.
        /// </summary>
        public static Guid HELP1 = new Guid("96077cdf-573b-4f5e-8869-5dcb6e1c4768");
        public static Guid HELP5 = new Guid("DB1AC8F2-8546-4258-90A6-21EF76C0709E");

        /// <summary>
        /// Project id this info is for
        /// </summary>
        public Guid ProjectID { get; private set; }

        /// <summary>
        /// Scene path inside the creator project
        /// </summary>
        public string Scene { get; private set; }

        /// <summary>
        /// Description of this scene
        /// </summary>
        public string Description { get; private set; }

        public HelpSceneAttribute(string scene, string description)
        {
            // Without an explicit project, the scene is assigned to HELP5.
            this.ProjectID = HELP5;
            this.Scene = scene;
            this.Description = description;
        }

        public HelpSceneAttribute(Guid projectID, string scene, string description)
        {
            this.ProjectID = projectID;
            this.Scene = scene;
            this.Description = description;
        }

        public HelpSceneAttribute(string projectID, string scene, string description)
        {
            // Throws if projectID is null or not a valid Guid string. Attribute constructors run
            // when the attribute is read through reflection, so the error surfaces then.
            this.ProjectID = new Guid(projectID);
            this.Scene = scene;
            this.Description = description;
        }

        /// <summary>
        /// Simple to string, for debugging
        /// </summary>
        [Localizable(false)]
        public override string ToString()
        {
            return string.Format("Project {0}, Scene {1}, Description {2}", ProjectID, Scene, Description);
        }
    }
}
