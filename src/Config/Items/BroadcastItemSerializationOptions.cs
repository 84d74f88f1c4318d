using Newtonsoft.Json;

namespace ViDiGoIntegrationBL.Config.Items
{
    /// <summary>
    /// Controls which optional fields PlayerElement.ToJObject writes. Every option defaults to
    /// writing the field.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class BroadcastItemSerializationOptions
    {
        /// <summary>
        /// Default = true
        /// </summary>
        [JsonProperty]
        public bool WriteType { get; set; } = true;

        /// <summary>
        /// Default = true
        /// </summary>
        [JsonProperty]
        public bool WriteCategory { get; set; } = true;

        /// <summary>
        /// Default = true
        /// </summary>
        [JsonProperty]
        public bool WriteArtistAndTitleWhenNonTitle { get; set; } = true;
    }
}
