/*
 * Maps a sprite's JSON document onto typed objects and back. The sprite holds its size, its frames
 * and a tree of layers, where a layer with child layers acts as a folder. Properties that the
 * classes don't name are kept in each object's extension-data dictionary, so a FromJson then
 * ToJson round trip writes them out again. Both directions share one settings object.
 */
namespace GM.Sprite
{
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class Sprite
    {
        /// <summary>
        /// Stays null when the JSON has no "frames" property. Each frame's id names a folder of
        /// layer images.
        /// </summary>
        [JsonProperty("frames")]
        public Frame[] Frames { get; set; }

        [JsonProperty("height")]
        public long Height { get; set; }

        /// <summary>
        /// Top first, as the editor's layer panel shows them.
        /// </summary>
        [JsonProperty("layers")]
        public Layer[] Layers { get; set; }

        [JsonProperty("width")]
        public long Width { get; set; }

        /// <summary>
        /// The sprite's own layers bottom first, the order they are drawn in.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Layer> LayersOrdered => Enumerable.Reverse(Layers);

        [JsonExtensionData]
        public IDictionary<string, JToken> OtherFields { get; set; }
    }

    public partial class Frame
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> OtherFields { get; set; }
    }

    public partial class Layer
    {
        /// <summary>
        /// Also names the layer's PNG file within each frame's folder.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// 0 normal, 1 add, 2 subtract, 3 multiply.
        /// </summary>
        [JsonProperty("blendMode")]
        public long BlendMode { get; set; }

        /// <summary>
        /// The children of a folder layer, top first; null on an image layer.
        /// </summary>
        [JsonProperty("layers", NullValueHandling = NullValueHandling.Ignore)]
        public Layer[] Layers { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        [JsonProperty("opacity")]
        public long Opacity { get; set; }

        [JsonProperty("visible")]
        public bool Visible { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> OtherFields { get; set; }
    }

    public partial class Sprite
    {
        public static Sprite FromJson(string json) => JsonConvert.DeserializeObject<Sprite>(json, Converter.Settings);
    }

    public static class Serialize
    {
        /// <summary>
        /// This is an extension method, so it is called as sprite.ToJson().
        /// </summary>
        public static string ToJson(this Sprite self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// Treats "$"-prefixed properties such as "$type" as ordinary data, keeps date-like strings
        /// as strings, and writes indented output.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.Indented,
        };
    }
}
