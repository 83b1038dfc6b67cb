 /*
  * Keeps byte-array snapshots in a list with a cursor: Save inserts at the cursor and trims
  * trailing entries, Undo stores the caller's current state at the cursor before stepping back,
  * Redo steps forward, and each call raises Update.
  */
 using System;
using System.Windows.Forms;
using System.Collections;

namespace Zalrafen.RemoteShape
{
	public class UndoBuffer
	{
		ArrayList list=new ArrayList();
		int insertAt=0;
		public UndoBuffer()
		{
		}

		public void Save(byte[] data)
		{
			try
			{
				list.Insert(insertAt++, data);
				while(CanRedo) list.RemoveAt(list.Count-1);
			}
			finally
			{
				OnUpdate();
			}
		}

		public void Clear()
		{
			try
			{
				list.Clear();
				insertAt=0;
			}
			finally
			{
				OnUpdate();
			}
		}

		public bool CanUndo
		{
			get
			{
				return list.Count>0 && insertAt>0;
			}
		}

		public bool CanRedo
		{
			get
			{
				return list.Count-1>insertAt;
			}
		}

		public byte[] Undo(byte[] current)
		{
			try
			{
				if(!CanUndo) return null;
				// After Save(A) then Undo(B), the list becomes [A,B] with the cursor at 0, so Redo
				// can return B.
				if(insertAt==list.Count) list.Add(current);
				else list[insertAt]=current;
				return (byte[])list[--insertAt];
			}
			finally
			{
				OnUpdate();
			}
		}

		public byte[] Redo()
		{
			try
			{
				if(!CanRedo) return null;
				return (byte[])list[++insertAt];
			}
			finally
			{
				OnUpdate();
			}
		}

		public event EventHandler Update;
		private void OnUpdate()
		{
			if(Update!=null) Update(this, EventArgs.Empty);
		}
	}
}
