/*
 * Writes a ComplexValue as a JSON object whose "@" property is "value:complex", followed by one
 * property per descriptor. Because CanRead is false, the serializer never calls ReadJson; reading
 * goes through the static Create, which takes a parsed JObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel
{
  internal class ComplexValueConverter : JsonConverter
  {
    public override bool CanConvert(Type objectType)
    {
      return typeof(ComplexValue).IsAssignableFrom(objectType);
    }

    public override bool CanRead { get { return false; } }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
      throw new NotSupportedException();
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
      var cpx = (ComplexValue)value;
      writer.WriteStartObject();
      writer.WritePropertyName("@");
      writer.WriteValue("value:complex");
      // Descriptor values go through the serializer, so its converters and context apply to them
      // too.
      foreach (var kvp in cpx.Descriptors(serializer.Context))
      {
        writer.WritePropertyName(kvp.Key);
        serializer.Serialize(writer, kvp.Value);
      }
      writer.WriteEndObject();
    }

    public static ComplexValue Create(JObject jObject, JsonSerializerContext context)
    {
      var type = ((jObject["@"] as JValue)?.Value as string);

      // Only a marker starting with "value:complex" is accepted; anything else gives null.
      if (type?.StartsWith("value:complex") == true)
      {
        return ComplexValue.Create(jObject.Properties().Select(p => 
        {
          object val = null;
          // Primitive values are unwrapped, with integers coming out as long. Nested objects
          // become dictionaries, and arrays or other tokens become null.
          if (p.Value is JValue directValue)
          {
            val = directValue.Value;
          }
          else if (p.Value is JObject internalDict)
          {
            val = internalDict.ToObject<Dictionary<string, object>>();
          }

          return new KeyValuePair<string, object>(p.Name, val);
        }), context);
      }
      else
        return null;
    }


  }
}
