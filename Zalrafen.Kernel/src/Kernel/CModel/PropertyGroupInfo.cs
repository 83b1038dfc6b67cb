/*
 * Holds the metadata found for one property group type. The display name and stats visibility come
 * from the type's own metadata; the base group name comes from the nearest metadata in the type's
 * chain that names one.
 */
using System;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Kernel.CModel
{
  public class PropertyGroupInfo
  {
    public Type PgType { get; private set; }
    public bool HideInStats { get; private set; }
    public string BasePropertyGroup { get; private set; }

    Zalrafen.Kernel.MetaData.MetaDataItem pgMdi;
    Zalrafen.Kernel.MetaData.MetaDataItem baseMdi;
    public string DisplayName { get { return pgMdi.DisplayName; } }
    public PropertyGroupInfo(Type pgType, Zalrafen.Kernel.MetaData.MetaDataItem pgMdi, Zalrafen.Kernel.MetaData.MetaDataItem baseMdi)
    {
      this.PgType = pgType;
      this.pgMdi = pgMdi;
      this.baseMdi = baseMdi;
      HideInStats = pgMdi.HideInStats;
      BasePropertyGroup = baseMdi.BasePropertyGroup;
    }
    public override string ToString()
    {
      // Produces text such as "[Base]: Namespace.Type HIDDEN", where the last word appears only
      // when HideInStats is set.
      return string.Format("[{0}]: {1} {2}", this.BasePropertyGroup, PgType, HideInStats ? "HIDDEN" : "");
    }
  }
}
