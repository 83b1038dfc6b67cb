/*
 * Holds a text and comment pair whose string form is the text alone.
 */
using System;


namespace Zalrafen.Basics.Rime
{
	#region Classes

	internal class Candidate
	{
		public string Text;
		public string Comment;

		public Candidate(string text, string comment)
		{
			Text = text;
			Comment = comment;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	#endregion
}
