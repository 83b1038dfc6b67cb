/*
 * An animation method offered by a component takes one of two forms: a plain method shown with one
 * of eight icons, or a state-machine command whose name and category come from the command. The
 * icon is chosen each time Image is read. Persistence writes and reads the fields in one fixed
 * order under version 2. Invoking the method raises the method-called notification and then hands
 * the call to the owning component.
 */
using Zalrafen.Designer.Shared;
using IconManager = Zalrafen.Designer.Shared.UIStyle.IconManager;

using System.Drawing;
using System.Runtime.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Animation {
public
class VAnimationMethod : VMethod {

    /// <summary>
    /// Plain-method icons, indexed by the low three bits of iconID; shared by all instances and
    /// replaced on every Image read.
    /// </summary>
    private static System.Drawing.Image[] IMAGES;

    /// <summary>
    /// Command icons, indexed by the numeric StateMachineCommand value; slot 0 is left null.
    /// </summary>
    private static System.Drawing.Image[] CMD_IMAGES;

    private string name;
    
    private string category;

    private string description;

    internal StateMachineCommand smCommand;

    internal int iconID;

    
    public bool IsStandardMethod {
        get {
            // True when this instance stands for a state-machine command rather than a plain
            // method.
            return smCommand != StateMachineCommand.None;
        }
    }


    public override System.Drawing.Image Image {
        get {
            // Both shared arrays are rebuilt on each read, so with no GLOBALBRIDGE every slot
            // stays null and the getter returns null.
            IMAGES = new System.Drawing.Image [8];
            CMD_IMAGES = new System.Drawing.Image [6];

            if (Global.GLOBALBRIDGE != null) {
                // A failing lookup is swallowed, leaving that slot and every later one null.
                try {
                    for (int i = 0; i < 8; ++ i) {
                        IMAGES [i] = IconManager.LookupImage ("AppIcons.AnimationEditor.AnimationMethod" + (i + 1).ToString ("00"));
                    }

                    CMD_IMAGES [0] = null;
                    CMD_IMAGES [1] = IconManager.LookupImage ("AppIcons.AnimationEditor.AnimationMethodNext");
                    CMD_IMAGES [2] = IconManager.LookupImage ("AppIcons.AnimationEditor.AnimationMethodpPrev");
                    CMD_IMAGES [3] = IconManager.LookupImage ("AppIcons.AnimationEditor.AnimationMethodeBegin");
                    CMD_IMAGES [4] = IconManager.LookupImage ("AppIcons.AnimationEditor.AnimationMethodeEnd");
                    CMD_IMAGES [5] = IconManager.LookupImage ("AppIcons.AnimationEditor.AnimationMethodePresent");
                } catch {
                }
            }

            if (smCommand != StateMachineCommand.None) {
                // The command's numeric value must be below 6 to stay inside CMD_IMAGES.
                return CMD_IMAGES [(int)smCommand];
            } else {
                // Masking keeps any iconID within the eight icons: iconID 10 gives 10 & 7 = 2, the
                // third icon, and -1 gives 7.
                return IMAGES [this.iconID & 0x7];
            }
        }
        // Assignments are discarded; the image always derives from smCommand or iconID.
        set {
            // ignore
        }
    }

    public override string Name {
        get {
            return name;
        }
        set {
            name = value;
        }
    }

    public override string Category {
        get {
            return category;
        }
        set {
            category = value;
        }
    }

    public override string Description {
        get {
            return description;
        }
        set {
            description = value;
        }
    }

    /// <summary>
    /// Builds a plain method; name, category and description stay unset until assigned.
    /// </summary>
    public
    VAnimationMethod (
        BGroup bGroup,
        IVComponent owner,
        int iconID
    )
        : base (bGroup, owner) 
    {
        this.iconID    = iconID;
        this.smCommand = StateMachineCommand.None;
    }

    /// <summary>
    /// Builds a state-machine command method named after the enum member, under the StateMachine
    /// category; its iconID is not used for the image.
    /// </summary>
    internal
    VAnimationMethod (
        BGroup bGroup,
        IVComponent owner,
        StateMachineCommand smCommand
    )
        : base (bGroup, owner) 
    {
        this.iconID    = 0;
        this.smCommand = smCommand;
        this.category  = "StateMachine";
        this.name      = smCommand.ToString ();
    }

    protected override
    void
    Serialize (ISerializer serializer, StreamingContext context) {
        base.Serialize (serializer, context);

        // Field order here must match Deserialize exactly; the command is written as one byte, so
        // its value must fit in 0–255.
        serializer.WriteVersion (2);
        serializer.Write (name);
        serializer.Write (category);
        serializer.Write (description);

        serializer.Write (iconID);
        serializer.Write ((byte)smCommand);
    }

    protected override
    void
    Deserialize (IDeserializer deserializer, StreamingContext context) {
        base.Deserialize (deserializer, context);

        // Expects version 2 and reads the fields back in the order Serialize wrote them, casting
        // the byte back to StateMachineCommand.
        deserializer.ReadVersion (2);
        name        = deserializer.ReadString ();
        category    = deserializer.ReadString ();
        description = deserializer.ReadString ();

        iconID      = deserializer.ReadInt32 ();
        smCommand   = (StateMachineCommand)deserializer.ReadByte ();
    }

    internal 
        override
    void
    Invoke (object sender, System.EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled) {
        // Listeners are notified first, then the owning component runs the call through
        // InvokeUnnamedMethod with this method passed in.
        OnMethodCalled (renderItem, e, MethodCalled);

        owner.InvokeUnnamedMethod (this, sender, e);
    }


}
}
