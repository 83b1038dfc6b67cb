#region ************** using
using System;
using System.Collections;
using System.Drawing;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Remoting4.SceneModel;
using String = System.String;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Diagnostics;
using Zalrafen.Kernel.Animation;
#endregion


namespace Zalrafen.Kernel.Animation
{
  public class ChannelTreeNode : IEnumerable, IVSerializable, IDeserializationCallback, IDataAttributes
  {
    internal Animation  animation;               // <----- only for easy access to animation object ...
    internal bool       dataTree;

    #region ********** helper enumerator
    //////////////////////////////////////////////////////////////////////////
    //////////////////////////////////////////////////////////////////////////

    [Localizable(false)]
    private class ChannelTreeNodeEnumerator : IEnumerator
    {
      ChannelTreeNode ctn;
      int generation;

      public ChannelTreeNodeEnumerator(ChannelTreeNode ctn)
      {
        this.ctn        = ctn;
        // Insert, RemoveAt and Move raise generation. A change after the enumerator was created is
        // reported when Current is read, not by MoveNext.
        this.generation = ctn.generation;
      }

      public void Reset()
      {
        this.pos = -1;
      }

      public object Current
      {
        get
        {
          if (this.generation != this.ctn.generation) throw new InvalidOperationException("collection has been modified due enumerating");
          if ((pos < 0) || (pos >= ctn.nodeCount))    throw new IndexOutOfRangeException();
          return this.ctn.nodes[pos];
        }
      }

      int pos = -1;
      public bool MoveNext()
      {
        return ++pos < this.ctn.nodeCount;
      }
    }
    #endregion
    #region ********** members
    /// ////////////////////////////////////////////////////////////////////////
    /// ////////////////////////////////////////////////////////////////////////

    private const byte VERSION = 2;
 
    private string      lastName;
    private ChannelBase channel;

    private bool       nameIsRef;
    private object     nameObject;       // either the name as string or an VNameObject (must have string Name)

    private ChannelTreeNode[] nodes;
    private int               nodeCount;

    private ChannelTreeNode   parent;
    private int               generation;

    private object designTag;

    internal bool needSerialization;
    private bool needSerializationNameObject;

    private DataItem dataItem;

    #endregion
    #region ********** constructor

    public bool IsLocked
    {
      get;
      set;
    }

    /// <summary>
    /// Returns the Animation assigned to the selected Channel
    /// </summary>
    public Zalrafen.Kernel.Animation.Animation Animation {
        get {
           return this.RootNode.animation;
        }
    }

    /// <summary>
    /// ReturnsC# True if the channel tree is using the data tree mode.
    /// </summary>
    public bool IsDataTree {
        get {
            return this.dataTree;
        }
    }

        /// <summary>
        /// Occurs, when the name of the nameObject changes.
        /// </summary>
        public event EventHandler NameChanged;


    /// <summary>
    /// Creates a new tree node. If the nameObject implements IVNameObject,
    /// an event handler for NameChanged is installed during the lifetime
    /// of the node to relay the event via ChannelTreeNode.NameChanged.
    /// </summary>
    /// <param name="nameObject">An object with a name (EG: SceneObject) or a string</param>
    /// <param name="parent">The parent node</param>
    public ChannelTreeNode(object nameObject, ChannelTreeNode parent)
    {
      if (nameObject == null) throw new ArgumentNullException("nameObject");
      if ((! (nameObject is string)) && (! (nameObject is INameObject))) throw new ArgumentException("bad name", "nameObject");

      this.nameIsRef = nameObject is INameObject;
      if (this.nameIsRef)
      {
        INameObject   no = (INameObject)nameObject;
        no.NameChanged        += new EventHandler(no_NameChanged);
        no.Disposed           += new EventHandler(no_Disposed);
        no.CheckNameSelected += new CheckNameSelectedHandler(no_CheckNameSelected);
      }

      this.nameObject         = nameObject;
      // The node is not added to the parent's list here; the caller does that with Add.
      this.parent             = parent;
      String  dummy           = this.Name;           // Fixup this.lastName ...
    }

        /// <summary>
        /// Occurs, when the name of one of the child channel tree nodes change.
        /// </summary>
        public event EventHandler AnyChildNameChanged;


    /// <summary>
    /// Ancestors are told first, up to the root, and this node raises its own event last.
    /// </summary>
    private void OnAnyChildNameChanged()
    {
      if (this.parent != null)
        this.parent.OnAnyChildNameChanged();

      if (AnyChildNameChanged != null)
        AnyChildNameChanged(this, EventArgs.Empty);
    }

    private void no_NameChanged(object sender, EventArgs e)
    {
      if (NameChanged != null) NameChanged(this, EventArgs.Empty);
      if (this.RootNode.animation != null) this.RootNode.animation.InvalidateModel();
      if (this.parent != null) this.parent.OnAnyChildNameChanged();
    }

    private void no_Disposed(object sender, EventArgs e)
    {
      this.ReleaseNameObjectInternal();
    }

    /// <summary>
    /// With a null selection the whole subtree, name objects included, is marked for writing, and
    /// the result is always true. With a selection, a node is written only if its channel needs it
    /// or some child does. A selected name object alone does not cause the node to be written. The
    /// return value tells the parent whether this node must be written.
    /// </summary>
    internal bool FixupSerialisation(VAdvancedSelection selection)
    {
      if (selection == null)
      {
        this.needSerialization = true;
        this.needSerializationNameObject = true;

        for (int i = 0; i < this.nodeCount; ++i)
        {
          this.nodes[i].FixupSerialisation(null);
        }

        return true;
      }

      this.needSerialization = false;
      this.needSerializationNameObject = false;

      if ((this.channel != null) && (this.channel.needSerialisation))
        this.needSerialization = true;

      if ((this.nameObject is VComponent) && (selection.IsSelected((VComponent)this.nameObject) != SelectionMode.None))
        this.needSerializationNameObject = true;

      for (int i = 0; i < this.nodeCount; ++i)
      {
        if (this.nodes[i].FixupSerialisation(selection))
          this.needSerialization = true;
      }

      return this.needSerialization;
    }

    public bool HasChannels
    {
      get
      {
        if (Channel != null) return true;

        for (int i = 0; i < this.nodeCount; ++i)
        {
          if (this.nodes[i].Channel != null || this.nodes[i].HasChannels) return true;
        }

        return false;
      }
    }

    #endregion

    #region IVSerializable Member

    public void Serialize(ISerializer serializer, StreamingContext context)
    {
      // The field order here must match Deserialize field for field.
      serializer.WriteVersion(VERSION);

      serializer.Write(this.lastName);
      serializer.Write(this.channel);
      // Only a selected VComponent name object is written as an object. Otherwise only the current
      // name string is written, and the restored node is string-named, with no link to the scene
      // object.
      if (this.needSerializationNameObject) serializer.Write(this.nameObject);
      else                                  serializer.Write(this.Name);

      ArrayList  list = new ArrayList();
      for (int i = 0; i < this.nodeCount; ++i)
      {
        if (this.nodes[i].needSerialization) list.Add(this.nodes[i]);
      }

      serializer.Write((ChannelTreeNode[])list.ToArray(typeof(ChannelTreeNode)));
      
      // A parent not flagged for writing is stored as null, so the restored node comes back as a
      // root of the saved part.
      serializer.Write((this.parent != null && this.parent.needSerialization) ? this.parent : null);

      serializer.Write(this.designTag, SkipLevel.UserCode);

      serializer.Write(dataTree);
       
        // This test must stay in step with Deserialize. The parent is written as a non-null
        // reference exactly when parent.needSerialization is set, so the reader's "parent != null"
        // check agrees on whether a data item follows.
        if (dataTree && parent != null && parent.needSerialization)
           DataItemSerializer.Serialize(serializer, context, dataItem);
    }

    public void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      deserializer.ReadVersion(VERSION);

      this.lastName = deserializer.ReadString();
      this.channel  = (ChannelBase)deserializer.ReadObject();
      this.nameObject = deserializer.ReadObject();
      this.nameIsRef = this.nameObject is INameObject;

      this.nodes = (ChannelTreeNode[])deserializer.ReadObject();
      // The restored array is exactly full (its length equals the count, also when empty), so the
      // next Insert grows it by 4.
      this.nodeCount = this.nodes.Length;

      this.parent = (ChannelTreeNode)deserializer.ReadObject();

      this.designTag = deserializer.ReadObject();

      dataTree = deserializer.ReadBoolean();
         if (dataTree && parent != null)
            dataItem = DataItemSerializer.Deserialize(deserializer, context);
    }

    public void OnDeserialization(object sender)
    {
      if (designTag is IDesignTag) ((IDesignTag)this.designTag).Owner = this;

      if (this.nameObject is INameObject)
      {
        INameObject   no = (INameObject)this.nameObject;
        no.NameChanged        += new EventHandler(no_NameChanged);
        no.Disposed           += new EventHandler(no_Disposed);
        no.CheckNameSelected  += new CheckNameSelectedHandler(no_CheckNameSelected);
      }

      this.nameIsRef = this.nameObject is INameObject;
      string Name = this.Name; // Make sure lastName is initialized

      if (dataItem != null)
         dataItem.PropertyChanged += DataItem_PropertyChanged;
    }

    #endregion
    #region ********** properties
    /// ////////////////////////////////////////////////////////////////////////
    /// ////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Name of the tree node. Returns the name of the name object (if name object 
    /// is available) or the string that's stored in the node itself. Can be set.
    /// If the name object is set, the set value is forwarded to the name object.
    /// </summary>
    public string Name
    {
      get
      {
        // Every read refreshes lastName, which Serialize writes. A null name reads as "".
        this.lastName = this.nameIsRef ? ((INameObject)this.nameObject).Name : (string)this.nameObject;
        if (this.lastName == null) this.lastName = "";
        return this.lastName;
      }
      set
      {
        string lValue = value;
        string before = Name;
        if (dataTree && value != null)
        {
           if (String.IsNullOrEmpty(value = value.Trim()))
              throw new ArgumentException("No name specified");
           value = MakeValidDataName(value);
        }
        if (this.nameIsRef)
          ((INameObject)this.nameObject).Name = value;
        else
        {
          // Only string-named nodes turn null into "". A referenced node passes null on to its
          // name object.
          if (value == null) value = "";
          this.nameObject = value;
        }

        // Reading Name again also refreshes lastName. The events fire only when the visible name
        // really changed.
        if (before != this.Name)
        {
          if (NameChanged != null) NameChanged(this, EventArgs.Empty);
          if (this.RootNode.animation != null) this.RootNode.animation.InvalidateModel();
        }

        // The cleaned name has already been stored and NameChanged raised, so this exception
        // reports that the name was altered, not that it was refused. Example: " my light" is
        // stored as "my_light" and then FormatException is thrown.
        if (dataTree && lValue != value)
           throw new FormatException(SR.E20020);
      }
    }

    /// <summary>
    /// FullName of this ChannelTreeNode (represents the path from root to this node).
    /// </summary>
    [Localizable(false)]
    public string FullName
    {
      get
      {
        if (this.parent == null) return Name;
        else                     return string.Format("{0}.{1}", this.parent.FullName, Name);
      }
    }
    
    /// <summary>
    /// Gets the reference to icon from the name object. Returns C# null if the name object is not IVNameObject.
    /// </summary>
    public Image Icon
    {
      get
      {
        if (!this.nameIsRef) return null;
        return ((INameObject)this.nameObject).Icon;
      }
    }

    /// <summary>
    /// Does the tree node reference a name object?
    /// </summary>
    public bool IsReferencedName
    {
      get
      {
        return this.nameIsRef;
      }
    }

    /// <summary>
    /// Gets the channel of this node.
    /// </summary>
    public ChannelBase Channel
    {
      get
      {
        return this.channel;
      }
    }

    /// <summary>
    /// Sets the channel. channel.TreeNode will be set to this node.
    /// </summary>
    /// <param name="channel"></param>
    public void SetChannel(ChannelBase channel)
    {
      this.channel = channel;
      if (channel != null) channel.SetTreeNode(this);
    }

    /// <summary>
    /// Gets the name object or the name string if no name object is available.
    /// </summary>
    public object NameObject
    {
      get
      {
        return this.nameObject;
      }
    }

    public void SetNameObject(INameObject no)
    {
      ReleaseNameObjectInternal();
      if (no != null)
      {
        this.nameObject = no;
        no.NameChanged += new EventHandler(no_NameChanged);
        no.Disposed += new EventHandler(no_Disposed);
        no.CheckNameSelected += new CheckNameSelectedHandler(no_CheckNameSelected);
        this.nameIsRef = true;
      }
      // The root must have an animation by now; Animation reads it from the root without a null
      // check.
      this.Animation.OnAnimationChanged(this);
    }

    /// <summary>
    /// Converts the name object into a string if node has a name object.
    /// </summary>
    public void ReleaseNameObject()
    {
      if (ReleaseNameObjectInternal())
        this.Animation.OnAnimationChanged(this);
    }

    /// <summary>
    /// Invoked when the animtion is deleted. It tells all objects in the ChannelTreeNode-
    /// and in the ChannelTreeNode.Channel-Tree that the
    /// reference to VAnimation object no more is necessary. So nothing dangerous
    /// could happen with events and so on.
    /// </summary>
    internal void ReleaseAllNameObjects()
    {
      ReleaseNameObject();
      if (this.nodes != null)
      {
        for (int i = 0; i < this.nodeCount; ++i)
        {
          this.nodes[i].ReleaseAllNameObjects();
        }
      }
    }

    private bool ReleaseNameObjectInternal()
    {
      if (this.nameIsRef)
      {
        INameObject no = this.nameObject as INameObject;
        if (no != null)
        {
          no.NameChanged -= new EventHandler(no_NameChanged);
          no.Disposed -= new EventHandler(no_Disposed);
          no.CheckNameSelected -= new CheckNameSelectedHandler(no_CheckNameSelected);
        }

        // Name is read while nameIsRef is still true, so the object's current name is kept as the
        // string. If the flag were cleared first, the getter would cast the name object to string
        // and throw.
        this.nameObject = Name;
        this.nameIsRef = false;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Gets the parent node.
    /// </summary>
    public ChannelTreeNode ParentNode
    {
      get
      {
        return this.parent;
      }
    }

    /// <summary>
    /// Gets the root node. For the root node itself, root node is the node itself.
    /// </summary>
    public ChannelTreeNode RootNode
    {
      get
      {
        if (this.parent == null) return this;
        else                     return this.parent.RootNode;
      }
    }

    /// <summary>
    /// Changes the parent of this node and updates the trees.
    /// </summary>
    /// <param name="newParent">The new parent.</param>
    /// <param name="index">The index of the node in the new parent.</param>
    /// <param name="testOnly">C# True to test, if the change could possibly succeeed without changing any structures.</param>
    /// <returns></returns>
    public bool ChangeParent(ChannelTreeNode newParent, int index, bool testOnly)
    {
      // With testOnly set, only the tree structure is checked, not the index. On a real move to a
      // new parent, the index must lie within 0..newParent.Count, because this node has already
      // left its old parent when Insert runs. For the same parent, the index goes to Move.
      if (newParent == null) return false;

      // no cross references to other trees
      if (this.RootNode != newParent.RootNode) return false;

      // same parent? only change index
      if (newParent == this.parent)
      {
        if (testOnly) return true;
        newParent.Move(this, index);
        if (this.RootNode.animation != null)
        {
          this.RootNode.animation.InvalidateModel();
          this.RootNode.animation.OnAnimationChanged(this);
        }
        return true;
      }

      // are we trying to make a child a new parent (cyclic references are not allowed) ?
      for (ChannelTreeNode node = newParent; node != null; node = node.parent)
      {
        if (node == this) return false;
      }

      // Leave if this node is already a child of the new parent.
      if (newParent.IndexOf(this) >= 0) return false;

      // let's do it
      if (testOnly) return true;
      if (this.parent != null) this.parent.Remove(this);
      this.parent = null;
      newParent.Insert(index, this);
      this.parent = newParent;
      if (this.RootNode.animation != null)
      {
        this.RootNode.animation.InvalidateModel();
        this.RootNode.animation.OnAnimationChanged(this);
      }
      return true;
    }

    /// <summary>
    /// Gets number of sub nodes.
    /// </summary>
    public int    Count
    {
      get { return this.nodeCount; }
    }

    /// <summary>
    /// Gets or sets the design tag for this object.
    /// </summary>
    public object DesignTag
    {
      get { return this.designTag; }
      set { this.designTag = value; }
    }

    /// <summary>
    /// Gets the subnode for the specifed index.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public ChannelTreeNode this[int index]
    {
      get { return this.nodes[index]; }
    }

    /// <summary>
    /// Gets the subnode for the specifed name object.
    /// </summary>
    public ChannelTreeNode this[object nameObject]
    {
      // This matches on NameObject.Equals, so a string key finds only string-named nodes with that
      // text, not a node referencing an object of that name. Path elements typed as object always
      // use this overload, even when they hold strings.
      get 
      {
        for (int i = 0; i < this.nodeCount; ++i) 
          if (this.nodes[i].NameObject.Equals(nameObject)) return this.nodes[i];
        return null;
      }
    }

    /// <summary>
    /// Gets the subnodes for the specifed name.
    /// </summary>
    public ChannelTreeNode this[string name]
    {
      // This matches by the visible Name of either kind of node. Calls with a string-typed
      // argument, such as GetUniqueName and Find, come here.
      get
      {
        for (int i = 0; i < this.nodeCount; ++i)
          if (this.nodes[i].Name.Equals(name)) return this.nodes[i];
        return null;
      }
    }

    /// <summary>
    /// The root's name object is left out and the order is root-first. For root→A→B, B gives [A,
    /// B], which suits GetChannel or Exists on the root.
    /// </summary>
    public object[] GetPath()
    {
      ArrayList path = new ArrayList();
      for (ChannelTreeNode n = this; n != null && n.parent != null; n = n.parent)
        path.Add(n.nameObject);
      path.Reverse();
      return path.ToArray();
    }

    /// <summary>
    /// A trailing run of digits is continued with the same zero padding. "Light07" taken gives
    /// "Light08", "Light99" gives "Light100", and "Light" gives "Light1". The first character never
    /// counts as a digit. If the digits do not fit in an Int32, the whole template is kept and
    /// counting starts at 1. Names are compared only among direct children.
    /// </summary>
    [Localizable(false)]
    public string GetUniqueName(string template)
    {
      string format = "{0}{1}";
      int counter = 0;
      string tryIt = template;
      if (template.Length > 0)
      {
        int pos = template.Length - 1;
        int epos = pos;
        while (epos > 0 && Char.IsDigit(template, epos))
          epos--;
        int val;
        if (pos > epos && Int32.TryParse(template.Substring(epos + 1, pos - epos), out val))
        {
          counter = val;
          template = template.Substring(0, epos + 1);
          format = "{0}{1:"+new string('0', pos-epos)+"}";
        }
      }
      while (this[tryIt] != null)
        tryIt = String.Format(format, template, ++counter);
      return tryIt;
    }
    #endregion
    #region ********** additional public methods

    /// <summary>
    /// Adds an empty folder node, named after the template and unique among the children, and
    /// returns it.
    /// </summary>
    public ChannelTreeNode CreateFolder(string template)
    {
      ChannelTreeNode node = new ChannelTreeNode(GetUniqueName(template), this);
      Add(node);
      if (this.RootNode.animation != null)
      {
        this.RootNode.animation.InvalidateModel();
        this.RootNode.animation.OnAnimationChanged(this);
      }
      return node;
    }

    internal int Add(ChannelTreeNode node)
    {
      Insert(this.nodeCount, node);
      return this.nodeCount - 1;
    }

    public void Add(ChannelBase channel, params Object[] path)
    {
       if (dataTree && path != null)
       {
          // We can't use the name objectts, since we need to be able to change the names on the fly
          var l = new ArrayList();
          foreach (var p in path)
          {
             var d = (channel as PropertyChannel)?.VProperty.GetType();
             // For a PropertyChannel holding a VController<>, the path shrinks to its first string
             // or name object, kept unchanged, and everything after it is dropped. Elements of
             // other types before it are skipped. For other channels every element becomes a
             // trimmed, valid data name, and empty ones are left out.
             if (d != null && d.IsGenericType && (d.GetGenericTypeDefinition() == typeof(VController<>)))
             {
                if (p is INameObject)
                {
                   l.Add(p);
                   break;
                }

                if (p is string)
                {
                   l.Add(p);
                   break;
                }

                continue;
             }

             string str = null;
             if (p is string)
                str = (string)p;
             else if (p is INameObject)
                str = ((INameObject)p).Name;

             if (!String.IsNullOrEmpty(str) && !String.IsNullOrEmpty(str = str.Trim()))
                l.Add(MakeValidDataName(str));
          }
          path = l.ToArray();
       }
       Add(channel, 0, path);
    }

    /// <summary>
    /// A leading digit gets '_' in front, and every character outside A-Z, a-z, 0-9 and '_' becomes
    /// '_'. Null or empty input gives null. Examples: "3d view" gives "_3d_view", and "Größe" gives
    /// "Gr__e".
    /// </summary>
    public static string MakeValidDataName(string str)
    {
       if (String.IsNullOrEmpty(str))
          return null;

       var end = "";

       for (var i = 0; i < str.Length; ++i)
       {
          var c = str[i];
          if (i == 0 && c >= '0' && c <= '9')
             end += '_';
          if (c == '_' ||
             (c >= 'a' && c <= 'z') ||
             (c >= 'A' && c <= 'Z') ||
             (c >= '0' && c <= '9'))
             end += c;
          else
             end += '_';
       }

       return end;
    }

    private void Add(ChannelBase channel, int pathIndex, params Object[] path)
    {
      // An empty path throws here.
      if ((pathIndex < 0) || (pathIndex >= path.Length)) throw new AnimationException("pathIndex out of range");

      ChannelTreeNode n = this[path[pathIndex]];
      // An existing child is reused only when it has no channel and, at the last path element, no
      // children. Otherwise a new sibling with the same name is added, so duplicate names can
      // appear.
      if (n != null)
      {
        if (n.Channel != null)
          n = null;
        else if (n.Count > 0 && pathIndex == path.Length - 1)
          n = null;
      }

      if (n == null)
      {
        // For a name object at the first level, any node below this one that references the same
        // object is reused before a new node is made.
        if (pathIndex == 0 && (path[pathIndex] is INameObject))
          n = Find((INameObject)path[pathIndex]);
        if (n == null)
        {
          n = new ChannelTreeNode(path[pathIndex], this);
          Add(n);
        }
      }

      if (pathIndex == path.Length-1)
      {
        // We can have a situation, where we have a channel at a path that is 
        // currently (in the management for some reason) not finished/complete (EG. one element of a selectable with bad name, which 
        // causes generation of two channels where we get modified callbacks for both even though one is bad.
        if (n.channel != null)
          throw new AnimationLeafExistsException();

        n.SetChannel(channel);
      }
      else
      {
        n.Add(channel, pathIndex + 1, path);
      }
    }

    private ChannelTreeNode Find(INameObject nameObject)
    {
      if (nameObject == null) return null;

      ChannelTreeNode res = this[nameObject];
      if (res != null) return res;

      for (int i = 0; i < this.nodeCount; ++i)
      {
        res = nodes[i].Find(nameObject);
        if (res != null)
          return res;
      }
      return null;
    }

    /// <summary>
    /// The index must be within 0..nodeCount. Capacity grows 4 slots at a time.
    /// </summary>
    private void Insert(int index, ChannelTreeNode node)
    {
      if (this.nodes == null)
      {
        this.nodes = new ChannelTreeNode[4];
      }
      else if (this.nodeCount == this.nodes.Length)
      {
        ChannelTreeNode[]   newArray = new ChannelTreeNode[this.nodes.Length + 4];
        Array.Copy(this.nodes, 0, newArray, 0, this.nodes.Length);
        this.nodes = newArray;
      }
      Array.Copy(this.nodes, index, this.nodes, index + 1, this.nodeCount - index);
      this.nodeCount += 1;
      this.nodes[index] = node;
      // Only the inserted node takes over the data-tree flag; its own children keep theirs.
      node.dataTree = this.dataTree;
      // The parent's group, labelled with the parent's name, is created when its first child is
      // added in a data tree.
      if (node.dataTree && this.dataItem == null)
      {
         this.dataItem = new Group {Label = Name};
         dataItem.PropertyChanged += DataItem_PropertyChanged;
      }
      ++this.generation;
    }

    private void Remove(ChannelTreeNode node)
    {
      int idx = IndexOf(node);
      if (idx >= 0) RemoveAt(idx);
    }

    public void Delete()
    {
       // Each child's Delete must remove that child from this list, directly or through
       // RemoveChannel, or this loop never ends.
       while (nodeCount > 0)
       {
          nodes[nodeCount - 1].Delete();
       }

       ReleaseNameObjectInternal();

       if (Channel != null)
       {
          var c = Channel;
          this.channel.Animation.Channels.RemoveChannel(c, false);
       }
       else
       {
          this.RemoveSelf(false);
       }
    }

    internal void RemoveSelf(bool withParents)
    {
       if (parent != null)
       {
          parent.Remove(this);
          // Parents left empty are removed as well, walking upward. The root has no parent, so it
          // only unhooks its data item.
          if (withParents && parent.Count == 0)
             parent.RemoveSelf(true);
       }

       if (dataItem != null)
          dataItem.PropertyChanged -= DataItem_PropertyChanged;
    }

    private void RemoveAt(int index)
    {
      if ((index >= 0) && (index < this.nodeCount))
      {
        Array.Copy(this.nodes, index + 1, this.nodes, index, this.nodeCount - index - 1);
        this.nodes[--this.nodeCount] = null;
        // The array is dropped when the last child goes, so the next Insert starts again with 4
        // slots.
        if (this.nodeCount == 0) this.nodes = null;
      }
      else throw new AnimationException("Illegal channel index!");
      ++this.generation;
    }

    private void Clear()
    {
      while (nodeCount > 0)
      {
        RemoveAt(this.nodeCount - 1);
      }
      this.nodes = null;
      this.nodeCount = 0;
    }

    /// <summary>
    /// Returns whether the collection contains a given node.
    /// </summary>
    /// <param name="node">the node to look for.</param>
    /// <returns>True if the node was found.</returns>
    public bool Contains(ChannelTreeNode node)
    {      
      if (this.IndexOf(node) >= 0) return true;
      return false;
    }

    /// <summary>
    /// Gets the index of a node.
    /// </summary>
    /// <param name="node">The node to look for.</param>
    /// <returns>The index of the node.</returns>
    public int IndexOf(ChannelTreeNode node)
    {      
      // Equals is not overridden in this class, so this compares references.
      for (int i = 0; i < this.nodeCount; ++i)
      {
        if (this.nodes[i].Equals(node))
        {
          return i;
        }
      }
      return -1;
    }    

    /// <summary>
    /// Moves an element in a node's list of channel tree nodes.
    /// </summary>
    /// <param name="node">the node to move.</param>
    /// <param name="newIndex">the new index of the node.</param>
    public void Move(ChannelTreeNode node, int newIndex)
    {      
      // The index counts positions after the node is taken out. For [A,B,C,D], moving A to 2 gives
      // [B,C,A,D], and moving D to 0 gives [D,A,B,C]. An index past the end means last, and a
      // negative index throws. generation rises even when nothing moves.
      int oldIndex = IndexOf(node);

      if (oldIndex == -1)
        throw new AnimationException("ChannelTreeNode not found in node collection!");

      if (newIndex < 0)
        throw new AnimationException("Negative node index!");

      if (newIndex >= this.nodeCount)
        newIndex = this.nodeCount - 1;

      ChannelTreeNode lNode = node;
      if (newIndex > oldIndex)
      {
        Array.Copy(this.nodes, oldIndex + 1, this.nodes, oldIndex, newIndex - oldIndex);
        this.nodes[newIndex] = lNode;
      }
      else if (newIndex < oldIndex)
      {
        Array.Copy(this.nodes, newIndex, this.nodes, newIndex + 1, oldIndex - newIndex);
        this.nodes[newIndex] = lNode;
      }
      ++this.generation;
    }

    /// <summary>
    /// Gets the channel which is addressed by the given node path.    
    /// </summary>        
    public ChannelBase GetChannel(params Object[] path)
    {
      return GetChannel(0, path);
    }

    /// <summary>
    /// A missing node throws, and a path ending at an inner node returns its null channel. An empty
    /// path fails on path[0].
    /// </summary>
    private ChannelBase GetChannel(int pathIndex, params Object[] path)
    {
      ChannelTreeNode n = this[path[pathIndex]];
      if (n == null) throw new AnimationException("bad path to channel!");
      if (pathIndex == path.Length - 1)
      {
        return n.channel;
      }
      return n.GetChannel(pathIndex+1, path);
    }

    /// <summary>
    /// Checkes whether there's a node addressed by the given path.
    /// </summary>
    public bool Exists(params Object[] path)
    {
      return Exists(0, path);
    }

    private bool Exists(int pathIndex, params Object[] path)
    {
      ChannelTreeNode n = this[path[pathIndex]];
      if (n == null) return false;
      if (pathIndex == path.Length - 1)
        return true;
      return n.Exists(pathIndex + 1, path);
    }

    /// <summary>
    /// Convert the path to a valid path ()  with valid name (no channel with that name/path exists in the tree).
    /// Return true if path could be fixed or was fixed.
    /// Return false if path ends with a serie of animation choosers.
    /// </summary>
    [Localizable(false)]
    public bool MakeUniqueValidPath(ref Object[] path)
    {
       // The caller's array may be edited in place or replaced by a shorter one. The result is
       // true whenever anything changed, including an added number suffix.
       if (path == null || path.Length == 0)
          throw new ArgumentException("Invalid path for animation or data channel");

       var modified = false;
       var root = RootNode;
       var dataTree = root != null && root.IsDataTree;

       // In a data tree every name object becomes its current name, so the later steps deal with
       // strings only.
       if (dataTree)
       {
          for (int i = 0; i < path.Length; i++)
             if (path[i] is INameObject)
             {
                path[i] = ((INameObject)path[i]).Name;
                modified = true;
             }
       }

       for (int i = 0; i < path.Length; i++)
       {
          // This drops nulls, blank strings and any element that is neither a string nor a name
          // object. The array is shortened in place, and i steps back to recheck the element
          // shifted into this slot. A path left empty throws.
          if (!(path[i] is INameObject) && string.IsNullOrWhiteSpace(path[i] as string))
          {
             Array.Copy(path, i + 1, path, i, path.Length - i - 1);
             Array.Resize(ref path, path.Length - 1);
             --i;
             modified = true;

             if (path.Length == 0)
                throw new ArgumentException("Invalid path for animation or data channel");

             continue;
          }

          if (dataTree)
          {
             var str = new System.Text.StringBuilder((string)path[i]);

             //Prefix a name that begins with a number
             if (str.Length > 0 && str[0] >= '0' && str[0] <= '9')
             {
                // The '-' is itself replaced by '_' in the loop below, so "3d view" ends up as
                // "_3d_view", the same as MakeValidDataName gives.
                str.Insert(0, '-');
                modified = true;
             }

             //Change the name only has numbers, uppercase, lowercase or underscore
             for (int j = 0; j < str.Length; j++)
             {
                var c = str[j];
                if (c != '_' &&
                     (c < 'a' || c > 'z') &&
                     (c < 'A' || c > 'Z') &&
                     (c < '0' || c > '9'))
                {
                   str[j] = '_';
                   modified = true;
                }
             }

             path[i] = str.ToString();
          }
       }

       var lastString = path[path.Length - 1] is INameObject ? ((INameObject)path[path.Length - 1]).Name : (string)path[path.Length - 1];
       int cnt = 0;
       // Suffixes count from 1 on the original last name: if "Pos" exists, "Pos1" is tried, then
       // "Pos2". Exists is resolved from this node, so call this on the node the path is relative
       // to.
       while (Exists(path))
       {
          path[path.Length - 1] = String.Format("{0}{1}", lastString, ++cnt);

          modified = true;
       }

       return modified;
    }

    /// <summary>
    /// Calls to this are removed from builds without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    public void Print()
    {
      if (channel == null)
      {
        for (int i = 0; i < nodeCount; ++i)
        {
        }
      }
    }

    public IEnumerator GetEnumerator()
    {
      return new ChannelTreeNodeEnumerator(this);
    }

    private bool no_CheckNameSelected(INameObject nameObject)
    {
      ChannelTreeNode n = this;
      while (n.parent != null)
        n = n.parent;

      // Only handlers on the root are asked, with this node and the root's animation. With no
      // handler the name counts as not selected.
      return n.CheckTreeNodeSelected?.Invoke(this, n.animation) ?? false;
    }

    public event CheckTreeNodeSelectedHandler CheckTreeNodeSelected;
    #endregion

    /// <summary>
    /// With null parentItems this builds and returns a new model from the children, leaving this
    /// node's own channel out. Otherwise it adds to parentItems and returns null. A null state is
    /// accepted.
    /// </summary>
    public DataModel CreateDataModel(State state, DataItemCollection parentItems)
    {
       // Only get data on Presented or PresentedDefault, we ignore edit & check interrupt
       if (state != null && state.StateType != StateType.Presented && state.StateType != StateType.PresentedDefault)
          return null;

       if (parentItems == null)
       {
          var res = new DataModel();
          foreach (ChannelTreeNode ctn in this)
             ctn.CreateDataModel(state, res.Items);
          return res;
       }

       if (channel is IDataChannel)
       {
          var di = ((IDataChannel)channel).CreateDataItem(state);
          if (di != null)
          {
             di.Name = Name;
             parentItems.Add(di);
          }
       }
       else
       {
          // Since GetDataItem doesn't add the group itself to our data model (like with attributes or actual channels)
          // we have to clone it and add it to the datamodel
          GetDataItem();
          var di = ((Group)dataItem).Clone(false);

          di.Name = Name;

          foreach (ChannelTreeNode ctn in this)
             ctn.CreateDataModel(state, di.Items);

          // Groups that hold no values after their children are added are left out.
          if (di.HasValues)
             parentItems.Add(di);
       }

       return null;
    }

    void DataItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
       if (RootNode.animation != null) 
          RootNode.animation.InvalidateModel();
    }

    public DataItem GetDataItem()
    {
       // Outside a data tree there is no item. The root gets one only from its channel.
       if (!dataTree) return null;

       if (channel is IDataAttributes)
       {
          var res= ((IDataAttributes)channel).GetDataItem();
          if (res != null)
             res.GetDataItemTag().TreeNode = this;
          return res;
       }

       if (parent == null) // Never do this for root
          return null;

       if (dataItem == null)
       {
          dataItem = new Group();
          dataItem.PropertyChanged += DataItem_PropertyChanged;
       }

       dataItem.GetDataItemTag().TreeNode = this;
       return dataItem;
    }


    internal void SetDataItem(DataItem dataItem)
    {
       // Only the first Group is taken; later calls and items that are not groups are ignored.
       if (this.dataItem == null && dataItem is Group)
       {
          ((Group)dataItem).Mode = DataMode.Locked; // Existing groups do not carry the locked mode, so it is set here
          this.dataItem = dataItem;
          this.dataItem.PropertyChanged += DataItem_PropertyChanged;
       }
    }

    public ChannelTreeNode FindFromRoot(string path)
    {
       if (path == null)
          return null;

       var root = RootNode;
       if (root != this)
          return root.FindFromRoot(path);

       path = ChannelCollection.RemoveRootFromFullName(path);

       // The search always starts at the root, whatever node it is called on.
       var p = path.Split('/', '.');
       return Find(p, 0);
    }

    public ChannelTreeNode Find(string path)
    {
       if (path == null)
          return null;

       var p = path.Split('/', '.');

       // '/' and '.' both separate, and one leading separator is skipped, so "/A/B" and "A.B" both
       // find B under A.
       return Find(p, p[0] == "" ? 1 : 0);
    }

    private ChannelTreeNode Find(string[] p, int index)
    {
       if (index < 0 || index >= p.Length)
          return null;

       var n = this[p[index]];
       if (n == null)
          return null;

       return index == p.Length - 1 ? n : n.Find(p, index + 1);
    }

    public void CopyDataItem(ChannelTreeNode fromTreeNode)
    {
       // Nothing is copied unless both nodes already have data items.
       if (dataItem == null || fromTreeNode == null || fromTreeNode.dataItem == null)
          return;
       dataItem.Description = fromTreeNode.dataItem.Description;
       dataItem.Label = fromTreeNode.dataItem.Label;
       dataItem.Mode = fromTreeNode.dataItem.Mode;
       dataItem.Name = fromTreeNode.dataItem.Name;
       dataItem.UserData = fromTreeNode.dataItem.UserData;
    }
  }
}
