// Stand-in for the DynamicJson library (namespace Codeplex.Data), which NuGet does not serve
// here. It holds only what this program calls; Newtonsoft.Json does the parsing.
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json.Linq;

namespace Codeplex.Data
{
  public class DynamicJson : DynamicObject
  {
    private readonly JToken _token;

    private DynamicJson(JToken token)
    {
      _token = token;
    }

    public static dynamic Parse(string json)
    {
      return new DynamicJson(JToken.Parse(json));
    }

    private static object ToValue(JToken token)
    {
      if (token is JContainer)
      {
        return new DynamicJson(token);
      }
      return ((JValue)token).Value;
    }

    // setting.key reads a member; a JSON null gives null.
    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
      var token = ((JObject)_token)[binder.Name];
      result = token == null ? null : ToValue(token);
      return token != null;
    }

    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
      ((JObject)_token)[binder.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
      return true;
    }

    // setting.key() tells whether the member is there.
    public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
    {
      result = ((JObject)_token).Property(binder.Name) != null;
      return true;
    }

    public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
    {
      result = ToValue(_token[indexes[0]]);
      return true;
    }

    // foreach over an array or an object's values.
    public override bool TryConvert(ConvertBinder binder, out object result)
    {
      var list = new List<object>();
      foreach (var token in _token.Children())
      {
        list.Add(ToValue(token is JProperty ? ((JProperty)token).Value : token));
      }
      result = list;
      return binder.Type.IsAssignableFrom(typeof(List<object>));
    }
  }
}
