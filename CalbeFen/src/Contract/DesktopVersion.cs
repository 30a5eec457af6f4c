using Newtonsoft.Json;

namespace CalbeFen.Contract
{
    /// <summary>
    /// Version info serialized with the snake_case JSON names given in the attributes, not the C#
    /// property names.
    /// </summary>
    public class DesktopVersion
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("software_version")]
        public string SoftwareVersion { get; set; }

        [JsonProperty("main_nwjs_version")]
        public string MainNWJSVersion { get; set; }

        [JsonProperty("embed_version")]
        public string EmbedVersion { get; set; }
    }
}
