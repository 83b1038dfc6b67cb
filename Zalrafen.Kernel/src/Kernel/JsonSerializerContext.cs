/*
 * Gives each exposing member a stable positive integer id and maps ids back to members; id 0
 * stands for null.
 */
using System;
using Zalrafen.Kernel.CModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Zalrafen.Kernel
{
    public class JsonSerializerContext
    {
        private int nextId;
        public MigrationData MigrateData { get; set; }
        public IMember LastExposing { get; set; }
        public bool PID{get;set;}
        /// <summary>
        /// Index 0 holds null, so each id equals its list index: the first member gets id 1 at
        /// index 1.
        /// </summary>
        private List<object> objects = new List<object>(){null};
        private ConcurrentDictionary<object, int> idForObject = new ConcurrentDictionary<object, int>();

        public JsonSerializerContext(MigrationData migrateData)
        {
            MigrateData = migrateData;
        }

        public int GetObjectID(IMember exposingMember)
        {
            if (exposingMember == null) { return 0; }

            return idForObject.GetOrAdd(exposingMember, (o => {
                // The lock keeps each increment and its Add together, so ids and indexes stay
                // aligned.
                lock (objects)
                {
                    int id = Interlocked.Increment(ref nextId);
                    objects.Add(o);
                    return id;
                }
            }));
        }
        public bool TryGetObject(int id, out object obj)
        {
            // Only ids from 1 to the last assigned resolve; 0 and unknown ids give null and false.
            if (id > 0 && id < objects.Count)
            {
                obj = objects[id];
                return true;
            }
            else
            {
                obj = null;
                return false;
            }
        }
    }


}
