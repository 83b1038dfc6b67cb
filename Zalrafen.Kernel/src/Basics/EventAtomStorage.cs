/*
 * Collects event atoms in two separate FIFO queues and flushes each queue as one OSC bundle. One
 * path writes the serialized bundle into a video input stream as ancillary data, and the other
 * hands it to a network writer. Both paths share GetMessageBundle, which puts a timecode message
 * first and then drains the queue in arrival order. Callers queue atoms first and then call a send
 * method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Input;
using Zalrafen.OSC;
using static Zalrafen.Video.VideoPipe;
using Sys = Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
    /// <summary>
    /// Simple class to store EventAtoms for sending packed in OSC bundles.
    /// Stores seperately for ANC and UDP since those have different requirements.
    /// </summary>
    internal sealed class EventAtomStorage
    {
        private Queue<EventAtom> udpQ = new Queue<EventAtom>();
        private Queue<EventAtom> ancQ = new Queue<EventAtom>();

        /// <summary>
        /// Null atoms are ignored, so the queues only ever hold non-null entries.
        /// </summary>
        internal void QueueForANC(EventAtom atom)
        {
            if (atom != null)
            {
                ancQ.Enqueue(atom);
            }
        }

        internal void QueueForUDP(EventAtom atom)
        {
            if (atom != null)
            {
                udpQ.Enqueue(atom);
            }
        }

        /// <summary>
        /// Does nothing on an empty queue; any exception during building or sending is swallowed.
        /// </summary>
        internal void SendViaANC(double timeCode, int receiverID, int pipeIndex)
        {
            if (ancQ.Count > 0)
            {
                try
                {
                    OscBundle oscParentBundle = new OscBundle();

                    // The queue is cleared by GetMessageBundle.
                    if (GetMessageBundle(ancQ, receiverID, timeCode, oscParentBundle))
                    {
                        MemoryStream ms = new MemoryStream();
                        (oscParentBundle as OscMessage).ToStream(ms);
                        byte[] tmp = ms.ToArray();

                        ASCIIEncoding tmp1 = new ASCIIEncoding();
                        string tmp2 = tmp1.GetString(tmp);

                        // The queue has already been drained here, so if no stream is found the
                        // atoms are dropped, not kept for a later call.
                        StreamInfo streamInfo = Sys.MachineManager.LocalInternal[pipeIndex].GetVideoIn(receiverID);
                        if (streamInfo != null)
                        {
                            streamInfo.SendAnc(Kernel.Tools.VMath.MakeFourCC("ITAC"), tmp);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        internal void SendViaUDP(DeviceIO.OSCBaseOut.VResNetWriter netWriter, double timeCode, int receiverID)
        {
            if (udpQ.Count > 0 && netWriter != null)
            {
                // The writer owns the bundle, so SendBundle needs no argument and sends whatever
                // was added to it.
                OscBundle oscParentBundle = netWriter.GetBundle();

                if (GetMessageBundle(udpQ, receiverID, timeCode, oscParentBundle))
                {
                    netWriter.SendBundle();
                }
            }
        }

        /// <summary>
        /// Returns true only if at least one element was added; the caller sends only then.
        /// </summary>
        private static bool GetMessageBundle(Queue<EventAtom> queue, int id, double timeCode, OscBundle oscParentBundle)
        {
            if (queue?.Count > 0 && oscParentBundle != null)
            {
                oscParentBundle.AddElement(EventBundle.CreateTimeCodeMessage(id, timeCode));

                while(queue.Count > 0)
                {
                    EventAtom tmpAtom = queue.Dequeue();
                    OscMessage tmpOSC = tmpAtom.SerializeToOSC(id);
                    oscParentBundle.AddElement(tmpOSC);
                }

                return true;
            }
            else { return false; }
        }
    }
}
