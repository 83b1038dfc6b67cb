/*
 * Keeps a list of annotations for one owner and lets a caller add, remove, enumerate and hit-test
 * them; each annotation is a text box with a rectangle and a back colour. The collection creates
 * every Annotation through the internal constructors, so each annotation holds a reference back to
 * its collection and reaches the owner through it. Changing an annotation's rectangle, text or
 * colour marks the owner's animation site as needing a save and raises a matching change event.
 * Both types write a version byte first. The collection rebuilds its item list only in
 * OnDeserialization, after the whole object graph has been read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Serialization;
using System.Drawing;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Animation;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
    public class AnnotationCollection : ICollection, IVSerializable, IDeserializationCallback
    {
        #region Constructor

        IAnnotateable owner;
        /// <summary>
        /// Holds the array read by Deserialize until OnDeserialization copies it into items; it is
        /// not cleared afterwards.
        /// </summary>
        object[] deserAnno;

        [Browsable(false)]
        public IAnnotateable Owner
        {
            get { return owner; }
        }

        ArrayList items = new ArrayList();

        public AnnotationCollection(IAnnotateable owner)
        {
            this.owner = owner;
        }

        #endregion

        #region IVSerializable

        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(items.ToArray());
            // The owner is written only when it can serialize itself; otherwise null is written,
            // and Deserialize then restores a null owner.
            serializer.Write(owner is IVSerializable ? owner : null);
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            byte ver = deserializer.ReadVersion(1);
            // Items are not added here: the array waits in deserAnno and is copied into items in
            // OnDeserialization, once the graph is complete.
            deserAnno = (object[])deserializer.ReadObject();
            owner = (IAnnotateable)deserializer.ReadObject();
        }

        public void OnDeserialization(object sender)
        {
            // Replaces the list rather than appending to it, so any items present before
            // deserialization are dropped.
            items = new ArrayList();
            items.AddRange(deserAnno);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Each Add overload builds an annotation bound to this collection and appends it, so new
        /// annotations come last in enumeration order; arguments left null or empty keep the
        /// Annotation defaults.
        /// </summary>
        public Annotation Add()
        {
            var a = new Annotation(this);
            items.Add(a);
            return a;
        }

        public Annotation Add(string text)
        {
            var a = new Annotation(this, text);
            items.Add(a);
            return a;
        }

        public Annotation Add(string text, Rectangle rectangle)
        {
            var a = new Annotation(this, text, rectangle);
            items.Add(a);
            return a;
        }

        public Annotation Add(string text, Rectangle rectangle, Color backColor)
        {
            var a = new Annotation(this, text, rectangle, backColor);
            items.Add(a);
            return a;
        }

        /// <summary>
        /// ArrayList.Remove drops the first matching reference and does nothing if the item is
        /// absent.
        /// </summary>
        public void Remove(Annotation item)
        {
            items.Remove(item);
        }

        public void Clear()
        {
            items.Clear();
        }
        #endregion

        #region ICollection Members

        /// <summary>
        /// The collection reports itself as not synchronized and returns itself as SyncRoot, so
        /// callers that need thread safety must lock it themselves.
        /// </summary>
        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        public void CopyTo(Array array, int index)
        {
            items.CopyTo(array, index);
        }

        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        #endregion
    }

    public class Annotation : IVSerializable
    {
        public object DesignTag;

        #region Public Properties

        Rectangle rectangle = new Rectangle(0, 0, 100, 20);
        /// <summary>
        /// The setter compares first, so assigning an equal rectangle neither marks the site for
        /// saving nor raises RectangleChanged.
        /// </summary>
        public Rectangle Rectangle
        {
            get { return rectangle; }
            set
            {
                if (rectangle != value)
                {
                    rectangle = value;
                    Invalidate();

                    if (RectangleChanged != null) RectangleChanged(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler RectangleChanged;

        string text = "";
        [DefaultValue("")]
        public string Text
        {
            get { return text; }
            set
            {
                // Null becomes empty and surrounding whitespace is trimmed before the comparison,
                // so setting "  note " when Text is already "note" raises no TextChanged.
                if (value == null) value = "";
                value = value.Trim();
                if (text != value)
                {
                    text = value;
                    Invalidate();

                    if (TextChanged != null) TextChanged(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler TextChanged;

        Color backColor;
        public Color BackColor
        {
            get { return backColor; }
            set
            {
                if (backColor != value)
                {
                    backColor = value;
                    Invalidate();

                    if (BackColorChanged != null) BackColorChanged(this, EventArgs.Empty);
                }
            }
        }
        public event EventHandler BackColorChanged;

        /// <summary>
        /// Marks the owning animation's site as needing a save. When the owner is not a Logic, or
        /// any link in that chain is null, the exception is swallowed and nothing is marked.
        /// </summary>
        private void Invalidate()
        {
            try
            {
                ((Logic)Owner).Animation.Site.NeedSave = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Set by the constructor or by Deserialize; Owner is read through it, so an annotation has
        /// no owner of its own.
        /// </summary>
        AnnotationCollection collection;

        [Browsable(false)]
        public IAnnotateable Owner
        {
            get { return collection.Owner; }
        }

        #endregion

        #region Constructor

        internal Annotation(AnnotationCollection collection) : this(collection, null, Rectangle.Empty, Color.Empty) { }
        internal Annotation(AnnotationCollection collection, string text) : this(collection, text, Rectangle.Empty, Color.Empty) { }
        internal Annotation(AnnotationCollection collection, string text, Rectangle rectangle) : this(collection, text, rectangle, Color.Empty) { }

        /// <summary>
        /// Null text, Rectangle.Empty and Color.Empty keep the field defaults: empty text, a 100 by
        /// 20 rectangle at the origin and an empty colour. Unlike the Text setter, this path does
        /// not trim the text, does not mark a save and raises no events.
        /// </summary>
        internal Annotation(AnnotationCollection collection, string text, Rectangle rectangle, Color backColor)
        {
            this.collection = collection;

            if (text != null) this.text = text;
            if (rectangle != Rectangle.Empty) this.rectangle = rectangle;
            if (backColor != Color.Empty) this.backColor = backColor;
        }
        #endregion

        #region IVSerializable Members

        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);
            serializer.Write(rectangle.X);
            serializer.Write(rectangle.Y);
            serializer.Write(rectangle.Width);
            serializer.Write(rectangle.Height);
            serializer.Write(text);
            // The colour is stored as a 32-bit ARGB integer and rebuilt with Color.FromArgb, so a
            // named colour comes back as a plain ARGB value.
            serializer.Write(backColor.ToArgb());
            serializer.Write(collection);
        }

        /// <summary>
        /// Must read in exactly the order Serialize writes: four rectangle integers, text, ARGB
        /// colour, collection. Fields are assigned directly, so no events fire and no save is
        /// marked.
        /// </summary>
        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            byte ver = deserializer.ReadVersion(1);
            int x = deserializer.ReadInt32();
            int y = deserializer.ReadInt32();
            int w = deserializer.ReadInt32();
            int h = deserializer.ReadInt32();
            rectangle = new Rectangle(x, y, w, h);
            text = deserializer.ReadString();
            backColor = Color.FromArgb(deserializer.ReadInt32());
            collection = (AnnotationCollection)deserializer.ReadObject();
        }

        #endregion

        #region Functional
        /// <summary>
        /// Hit-tests against the rectangle grown by one pixel on each side. A point within 5 pixels
        /// of an edge gets that edge's flag, and flags combine at corners; any other point inside
        /// gets All. Example with the default (0,0,100,20), which inflates to (-1,-1,102,22):
        /// (50,10) gives All, (3,10) gives Left, (99,19) gives Right|Bottom, (200,10) gives None.
        /// </summary>
        public AnnotationHandle GetHandle(Point point)
        {
            Rectangle rect = rectangle;
            rect.Inflate(1, 1);
            if (!rect.Contains(point))
                return AnnotationHandle.None;

            int x = point.X;
            int y = point.Y;
            AnnotationHandle handle = AnnotationHandle.None;
            if (x - rect.Left <= 5)
                handle |= AnnotationHandle.Left;
            if (rect.Right - x <= 5)
                handle |= AnnotationHandle.Right;
            if (y - rect.Top <= 5)
                handle |= AnnotationHandle.Top;
            if (rect.Bottom - y <= 5)
                handle |= AnnotationHandle.Bottom;

            if (handle == AnnotationHandle.None)
                return AnnotationHandle.All;

            return handle;
        }
        #endregion
    }
}
