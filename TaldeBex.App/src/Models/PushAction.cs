/*
 * Push notification actions, serialised by Json.NET as their names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TaldeBex.App.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PushAction
    {
        None
    }
}
