/*
 * Turns the video pipe's queued input events into kernel events. PerformPoll drains the queue into
 * one reused bundle, and EndPoll empties it, so each poll cycle must end with EndPoll before the
 * next PerformPoll or events are reported twice. Touches are tracked by ID across polls.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Video;
using D3D = SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Gfx
{
    public sealed class InputVideoPipe : EventEntity
    {
        private EventBundle eventBundle { get; set; }
        /// <summary>
        /// IDs of touches that were added and not yet removed; moves and removals for IDs outside
        /// this set are dropped.
        /// </summary>
        private HashSet<uint> ActiveTouches;

        public override void BeginPoll()
        {
        }

        public override EventBundle PerformPoll()
        {
            VideoPipe.InputEvent Event;
            // Reads until the call returns 0. Key-up and any other event type match no branch and
            // are discarded.
            while (VideoPipe.AVAPIPublic.GetInputEvent(out Event) != 0)
            {
                if (Event.Type == VideoPipe.InputEventType.KeyDown)
                {
                    // Key presses go out as keyboard device 0 rather than as this extender device,
                    // and carry the event ID as the key value.
                    eventBundle.Add(new EventAtomInt(DeviceTypes.Keyboard, 0, "KeyPress", TouchGroups, (int)Event.ID));
                }
                else if (Event.Type == VideoPipe.InputEventType.TouchRemove || Event.Type == VideoPipe.InputEventType.TouchTerminate || Event.Type == VideoPipe.InputEventType.TouchReset)
                {
                    // Remove, terminate and reset all report TouchRemove, and only once per ID,
                    // because Remove returns false on a second call.
                    if (ActiveTouches.Remove(Event.ID))
                    {
                        eventBundle.Add(new EventAtomTouch(DeviceType, DeviceID, "TouchRemove", TouchGroups,
                            Kernel.Input.Touch.TouchType.Ext, Event.ID.ToString(), Event.X, Event.Y, 0, 1.0f, 0.0f));
                    }
                }
                else if (Event.Type == VideoPipe.InputEventType.TouchAdd)
                {
                    ActiveTouches.Add(Event.ID);
                    eventBundle.Add(new EventAtomTouch(DeviceType, DeviceID, "TouchAdd", TouchGroups,
                        Kernel.Input.Touch.TouchType.Ext, Event.ID.ToString(), Event.X, Event.Y, 0, 1.0f, 0.0f));
                }
                else if (Event.Type == VideoPipe.InputEventType.TouchMove)
                {
                    if (ActiveTouches.Contains(Event.ID))
                    {
                        eventBundle.Add(new EventAtomTouch(DeviceType, DeviceID, "TouchMove", TouchGroups,
                            Kernel.Input.Touch.TouchType.Ext, Event.ID.ToString(), Event.X, Event.Y, 0, 1.0f, 0.0f));
                    }
                }
            }

            return eventBundle;
        }

        public override void EndPoll()
        {
            eventBundle.Clear();
        }

        public InputVideoPipe(int touchGroups = 1)
        {
            eventBundle = new EventBundle();
            ActiveTouches = new HashSet<uint>();

            this.DeviceType = DeviceTypes.Extender;
            this.DeviceID = 1;
            this.TouchGroups = touchGroups;
        }

        protected override void Dispose(bool disposing)
        {
            // Nothing to do
        }
    }
}
