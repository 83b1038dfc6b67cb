/*
 * Each child node under a Server stands for one remote shape and holds a proxy that the Server
 * hands in through SetIShape. Each operation forwards to that proxy inside a catch-all. A catch
 * marks the node as failed, and a successful call clears the mark. ErrorStatusChanged is raised
 * only when that mark flips, so listeners see transitions and not every call.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Remoting;
using Syncfusion.Windows.Forms.Tools;

namespace Zalrafen.RemoteShape
{
	public class Shape : TreeNodeAdv
	{
		Server server;
		IZalrafenShape iShape;
		bool lastError;

		public Server Server
		{
			get { return server; }
		}
		public string DisplayName
		{
			get { return String.Format("{0}/{1}", server.DisplayName, Text); }
		}

        /// <summary>
        /// Unlike the other calls, a failure here is swallowed and does not change the error
        /// status.
        /// </summary>
        public void SetTestPattern(string name)
        {
            try
            {
                iShape.SetTestPattern(name);
            }
            catch
            {
            }
        }

		public Shape(Server server, string name)
            : base(name)
		{
			this.server = server;
			// lastError already starts false, so this call returns at once and sets neither color
			// nor event.
			this.SetErrorStatus(false);
		}

		public void Ping()
		{
            if (iShape == null)
                return;

			try
			{
                // Reading the ID costs a remote round trip, which makes it the liveness check; the
                // value itself is not used.
                string tmp = iShape.ID;
                this.SetErrorStatus(false);
			}
			catch
			{
				SetErrorStatus(true);
			}
		}

		public bool ErrorStatus
		{
			get { return lastError; }
		}

		private void SetErrorStatus(bool error)
		{
			// Repeats are ignored. Two failures in a row raise the event once, on the
			// false-to-true flip.
			if (lastError == error)
				return;

			lastError = error;

			this.TextColor = error ? Color.Red : SystemColors.ControlText;

			if (errorStatusChanged != null)
				errorStatusChanged(this, EventArgs.Empty);
		}
	
		private EventHandler errorStatusChanged;
		public event EventHandler ErrorStatusChanged
		{
            // Synchronized accessors lock the instance, so handlers can be added and removed from
            // several threads.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add		{ errorStatusChanged += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ errorStatusChanged -= value; }
		}

        public void SetIShape(IZalrafenShape iShape)
        {
            this.iShape = iShape;
        }

		public void Load()
		{
			try
			{
				// If Disconnect has cleared the proxy, the null dereference lands in the catch,
				// and the node is marked as failed.
				iShape.LoadSystemShape();
				this.SetErrorStatus(false);
			}
			catch
			{
				this.SetErrorStatus(true);
			}
		}

		public void Save()
		{
			try
			{
				iShape.SaveSystemShape();
				this.SetErrorStatus(false);
			}
			catch
			{
				this.SetErrorStatus(true);
			}
		}

        public bool SetWireframeTest(bool value)
        {
            try
            {
                iShape.WireframeTest = value;
                this.SetErrorStatus(false);
                // Gives back the value read from the remote side after the set, not the value that
                // was asked for.
                return iShape.WireframeTest;
            }
            catch
            {
                this.SetErrorStatus(true);
                return false;
            }
        }

        public void SetShapeData(ShapeData shapeData)
        {
            try
            {
                iShape.ShapeData = shapeData.ToVShapeData();
                this.SetErrorStatus(false);
            }
            catch
            {
                this.SetErrorStatus(true);
            }
        }
		public ShapeData GetShapeData()
		{
            try
            {
                VShapeData vsd = iShape.ShapeData;
                this.SetErrorStatus(false);

                return new ShapeData(vsd);
            }
            catch
            {
                this.SetErrorStatus(true);
                // Callers get null on failure and must check for it.
                return null;
            }
		
		}
	}
}
