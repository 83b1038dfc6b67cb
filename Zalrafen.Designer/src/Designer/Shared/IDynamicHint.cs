/*
 * Two contracts. IDynamicHint shows a hint taken from a tag, an object, a provider or a plain
 * description, and some SetHint overloads also take an annotation. IDynamicHintProvider supplies a
 * tag, title, description and text, all read-only.
 */
using System;
using System.Windows.Forms;

namespace Zalrafen.Designer.Shared
{
  public interface IDynamicHint
  {
    bool Active
    {
      get; set;
    }

    void Clear();

    void SetHint(string tag);

    void SetHint(string tag, string annotation);

    void SetHintObject(Object obj);

    void SetHint(IDynamicHintProvider dhp);

    void SetHint(IDynamicHintProvider dhp, string annotation);

    void SetDescription(string description);
  }

  public interface IDynamicHintProvider
  {
    string UseTag
    {
      get;
    }

    string Title
    {
      get;
    }

    string Description
    {
      get;
    }

    string Text
    {
      get;
    }
  }
}
