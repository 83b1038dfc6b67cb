/*
 * Turns a positional status array into four named JSON groups: product, machine, project and
 * publish context. The indices are fixed: 0–3 are the version parts, 4 the name, 5 the mode, 6 the
 * edition, 7 the group, 8 the ID, 9–10 the rate, 11 the pipe modes, 12 the process ID, 13 the
 * process GUID bytes, 14 the system ID, 15 the project GUID bytes and 16 the project title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        internal partial class Session
        {
            /// <summary>
            /// The method is an iterator, so bad casts, or GUID byte arrays that are not 16 bytes
            /// long, throw only while the entries are enumerated.
            /// </summary>
            static IEnumerable<KeyValuePair<string, object>> GetStatusEntries(object[] args)
            {
                // The four version parts are joined into "a.b.c.d", and the mode integer is cast
                // to the MachineMode enum.
                JObject product = new JObject() { { "Version", new JValue(new Version((int)args[0], (int)args[1], (int)args[2], (int)args[3]).ToString(4)) }, { "Edition", new JValue(args[6]) }, { "Mode", new JValue((Zalrafen.Remoting4.MachineMode)(int)args[5]) } };
                yield return new KeyValuePair<string, object>("Zalrafen", product);

                var machine = new JObject
                    {
                        { "Name", new JValue(args[4]) },
                        { "ID", new JValue(args[8]) },
                        { "GroupID", new JValue(args[7]) },
                        { "ProcessID", new JValue(args[12])},
                        { "ProcessGUID", new JValue(new Guid((byte[])args[13]))}, //Process GUID
                        { "SystemID", new JValue(args[14])},//System ID
                        { "Rate", new JArray(args[9], args[10])},
                        { "Pipes", new JArray(((Zalrafen.Remoting4.PipeMode[])args[11]).Select(m => m.ToString()).ToArray())},//Pipe modes
                    };//machine info
                yield return new KeyValuePair<string, object>("Machine", machine);

                var project = new JObject
                {
                    {"Title",new JValue(args[16])},
                    {"ID",new JValue(new Guid((byte[])args[15]))},
                };//Project
                yield return new KeyValuePair<string, object>("Project", project);

                // If any link in the renderer, URI manager, project file or publish context chain
                // is null, the entry is still yielded, with a null value.
                JObject publish = null;
                Zalrafen.Remoting4.PublishContext PC = Remoting4Server.RENDERER?.UriManager?.GetProjectFile()?.PublishContext;
                if (PC != null)
                {
                    publish = new JObject();
                    publish.Add("Title", new JValue(PC.Title));
                    publish.Add("ID", new JValue(PC.ID));
                }
                yield return new KeyValuePair<string, object>("PublishContext", publish);
            }
        }
    }
}
