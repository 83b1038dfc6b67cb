/*
 * Scans its own assembly for concrete PropertyGroup types that have metadata and stores a
 * PropertyGroupInfo for each in a static table, which TryGetPropertyGroupInfo looks up by runtime
 * type. The static constructor runs the first scan. Calling Init with an issues list rescans from
 * an empty table and records a message for each type that gets no info.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq; 
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.CModel
{
  public class PropertyGroupHelper
  {
    static Dictionary<Type, PropertyGroupInfo> pgInfos;
    static bool initializing = false;
    static PropertyGroupHelper()
    {
      Init();
    }
    internal static void Init(List<string> issues = null)
    {
      // While a scan is running, a nested call returns at once. A call without an issues list also
      // returns once the table exists.
      if (initializing) return;
      if (issues == null && pgInfos != null) return;
      var sw = Stopwatch.StartNew();
      pgInfos = new Dictionary<Type, PropertyGroupInfo>();
      initializing = true;
      try
      {
        foreach (var type in typeof(PropertyGroupHelper).Assembly.GetTypes().Where(t => typeof(PropertyGroup).IsAssignableFrom(t)))
        {
          if (type.IsAbstract) continue;
          var t = type;
          MetaDataItem mdi;
          if (!MetaDataManager.TryGetMetaData(t, out mdi)) continue;
          PropertyGroupInfo pgInfo = null;
          // Walks up from the type until some metadata names a base group. For example, for C : B
          // where only B's metadata names one, the info pairs C's metadata with B's.
          while (pgInfo == null && t != typeof(PropertyGroup))
          {
            MetaDataItem mdiOfBase;
            if (MetaDataManager.TryGetMetaData(t, out mdiOfBase) && !string.IsNullOrWhiteSpace(mdiOfBase.BasePropertyGroup))
            {
              pgInfo = new PropertyGroupInfo(type, mdi, mdiOfBase);
              break;
            }
            t = t.BaseType;
          }
          if (pgInfo != null)
          {
            pgInfos.Add(type, pgInfo);
            continue;
          }
          if (issues != null) issues.Add(string.Format(SR.E21603, type.Name));
        }
      }
      catch (Exception) { }
      initializing = false;
    }
    public static bool TryGetPropertyGroupInfo(PropertyGroup pg, out PropertyGroupInfo pgInfo)
    {
      // A null group looks up typeof(void), which is never a key, so the result is false.
      return pgInfos.TryGetValue((pg?.GetType()) ?? typeof(void), out pgInfo);
    }
  }
}
