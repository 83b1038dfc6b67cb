using System;
using Zalrafen.Remoting4.Templates;

namespace Zalrafen.Kernel.Timeline
{
	/// <summary>
	/// A piece of a timeline element: a time span (in timebase ticks) in which the element shows
	/// one state, on one connection, or moves between states.
	/// </summary>
	public interface ISegment
	{
		long Begin { get; }
		long Duration { get; }
		long End { get; }
		int ConnectionID { get; }
		IElement Element { get; }
		int ElementID { get; }
		int ID { get; }
		int Level { get; }
		int StateID { get; }
		SegmentType Type { get; }
	}

	/// <summary>
	/// An element of the timeline: a template with its data, placed in time, made of segments
	/// and linked to the elements before and after it.
	/// </summary>
	public interface IElement
	{
		IElementHandler ElementHandler { get; set; }
		long Begin { get; }
		long Duration { get; }
		long End { get; }
		IElement Fundament { get; }
		int ID { get; }
		int Level { get; }
		int NewPriority { get; }
		IElement PrevElement { get; }
		IElement OutElement { get; }
		int Priority { get; }
		ISegment[] Segments { get; }
		ITemplateDataElement TemplateDataElement { get; }
	}

	/// <summary> Plays an element: executes its segments as the timeline reaches them. </summary>
	public interface IElementHandler
	{
		void ExecuteSegment(ISegment[] segs, int index, long timeInSegment, UpdateFlags updateFlags);
	}
}
