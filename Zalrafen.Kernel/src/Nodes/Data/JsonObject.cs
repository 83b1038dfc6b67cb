/*
 * Wraps a value from the fastJSON parser so it can be shown, formatted and stored as JSON text.
 * Parse turns text into that value; if parsing fails, it keeps the raw text and an error message
 * instead. ToString and its format overload turn the value back into JSON and cache the result.
 * Serialize writes the JSON text and then the raw text, and Deserialize reads them back in that
 * order and re-parses the first. The type converter sends property-grid text through Parse and
 * back out through ToString.
 */
using System;
using fastJSON;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using System.ComponentModel;

namespace Nodes.Data
{
  [TypeConverter(typeof(JsonObjectConverter))]
  public class JsonObject : IVSerializable, IFormattable
  {
    /// <summary>
    /// Settings for the unformatted case. The format branch builds its own copy, so a per-call
    /// change such as escaped unicode never alters this shared instance.
    /// </summary>
    private static readonly JSONParameters defaultPara = new JSONParameters
    {
        EnableAnonymousTypes = false,
        IgnoreCaseOnDeserialize = false,
        SerializeNullValues = true,
        ShowReadOnlyProperties = false,
        UseEscapedUnicode = false,
        UseExtensions = false,
        UseFastGuid = true,
        UseOptimizedDatasetSchema = false,
        UsingGlobalTypes = false,
    };

    /// <summary>
    /// Parser result; null when the input was blank or could not be parsed.
    /// </summary>
    private object data;
    /// <summary>
    /// Set only by a failed parse, so the user's input can be shown back instead of being lost.
    /// </summary>
    private string parsingText;
    private string errorText;

    /// <summary>
    /// lastFormat and toString form a one-entry cache keyed only on the format string;
    /// formatProvider plays no part.
    /// </summary>
    private string lastFormat;
    private string toString;

    public object Data
    {
      get
      {
        return data;
      }
    }

    public string ParsingError
    {
      get
      {
        return errorText;
      }
    }

    /// <summary>
    /// A parsed array of three values gives 3. A JSON object gives 1, because dictionaries are
    /// excluded from the count. Blank input gives 0.
    /// </summary>
    public int ElementCount
    {
      get
      {
        // if data is list count, if it's dic count, else 1
        if (data == null)
          return 0;

        if (data is ICollection && !(data is IDictionary<string, object>))
          return ((ICollection)data).Count;

        if (data is Array && ((Array)data).Rank == 1)
          return ((Array)data).GetLength(0);

        return 1;
      }
    }

    internal JsonObject(object data)
    {
      this.data = data;
    }

    internal JsonObject(string parsingText)
    {
      this.parsingText = parsingText;
    }

    public static JsonObject Parse(string jsonText)
    {
      try
      {
        return new JsonObject(
          string.IsNullOrWhiteSpace(jsonText)
            ? (object)null
            : JSON.Instance.Parse(jsonText));
      }
      catch (Exception)
      {
        // For example, Parse("{a:") leaves data null and sets ParsingError, and ToString then
        // returns "{a:".
        return new JsonObject(jsonText) { errorText = SR.E20216 };
      }
    }

    //Since ToString may be called excessively, cache the results
    //For optimal usage, change the property only if the json object has changed
    public override string ToString()
    {
      return ToString(null, null);
    }

    public string ToString(string format, IFormatProvider formatProvider)
    {
      // With no data there is nothing to cache, so the raw text is returned, or "" when the input
      // was blank.
      if (data == null)
        return parsingText ?? "";

      if (toString == null || format != lastFormat)
      {
        lastFormat = format;

        string s = null;

        if (string.IsNullOrWhiteSpace(format))
        {
          s = JSON.Instance.ToNiceJSON(data, defaultPara);
        }
        else
        {
          var para = new JSONParameters()
          {
            EnableAnonymousTypes = false,
            IgnoreCaseOnDeserialize = false,
            SerializeNullValues = true,
            ShowReadOnlyProperties = false,
            UseEscapedUnicode = false,
            UseExtensions = false,
            UseFastGuid = true,
            UseOptimizedDatasetSchema = false,
            UsingGlobalTypes = false,
          };

          // c for no newlines
          bool nice = true;

          // Each character is a flag: 'a' turns on escaped unicode and 'c' selects compact output,
          // so "ac" gives escaped, compact text. Any other character throws FormatException before
          // the cache is filled.
          foreach (var c in format)
          {
            switch (c)
            {
              case 'a':
                para.UseEscapedUnicode = format.Contains('a');
                break;
              case 'c':
                nice = false;
                break;
              default:
                throw new FormatException(SR.E20217);
            }
          }

          if (nice)
            s = JSON.Instance.ToNiceJSON(data, para);
          else
            s = JSON.Instance.ToJSON(data, para);
        }

        toString = s;
      }

      return toString;
    }

    public void Serialize(ISerializer serializer, StreamingContext context)
    {
      // The version number and the order of the two strings must match Deserialize.
      serializer.WriteVersion(1);
      string s = null;

      try
      {
        // Data is written as default pretty JSON. If that conversion fails, the error is logged
        // and null is written, so the stream still receives both strings.
        s = data != null
          ? this.ToString()
          : null;
      }
      catch (Exception ex)
      {
        VLog.Error(SR.JSON_Module, SR.E20218, ex, VPopup.DesignOnly);
      }

      serializer.Write(s);
      serializer.Write(parsingText);
    }

    public void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      deserializer.ReadVersion(1);
      string s = deserializer.ReadString();

      // A null first string means there was no data. A parse failure is logged and leaves data as
      // it was.
      if (s != null)
      {
        try
        {
          data = JSON.Instance.Parse(s);
        }
        catch (Exception ex)
        {
          VLog.Error(SR.JSON_Module, SR.E20219, ex, VPopup.DesignOnly);
        }
      }

      parsingText = deserializer.ReadString();
    }

    /// <summary>
    /// Returns null when the value has another shape, for example AsList on a JSON object.
    /// </summary>
    public IList<object> AsList()
    {
      return data as IList<object>;
    }

    public IDictionary<string, object> AsDictionary()
    {
      return data as IDictionary<string, object>;
    }
  }
  /// <summary>
  /// Shows a JsonObject as its JSON text and makes one from text, as the property grid edits it.
  /// </summary>
  public class JsonObjectConverter : TypeConverter
  {
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
      return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
      return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
    {
      if (value is string)
        return JsonObject.Parse((string)value);
      return base.ConvertFrom(context, culture, value);
    }

    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
    {
      if (destinationType == typeof(string))
        return value != null ? value.ToString() : "";
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
