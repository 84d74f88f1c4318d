/*
 * Holds the plugin settings that ViDiGoConfigProvider stores as one JSON string. They are the
 * enable flag, the target address, and the attribute name and value pairs that mark elements as
 * black-listed or non-title. They also cover the mask of block types to black-list, the
 * replacement attributes for each media type, and the output options for ToJObject.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ViDiGoIntegrationBL.Config.Items
{
    [JsonObject(MemberSerialization.OptOut)]
    public class ViDiGoPluginConfig
    {
        /// <summary>Default=false</summary>
        [JsonProperty]
        public bool IsEnabled { get; set; }

        [JsonProperty]
        public string TargetUri { get; set; }

        /// <summary>
        /// By default 'ViDiGo'
        /// </summary>
        [JsonProperty]
        public string BlackListAttribute { get; set; } = "ViDiGo";

        /// <summary>
        /// By default 'BlackList'
        /// </summary>
        [JsonProperty]
        public string BlackListAttributeValue { get; set; } = "BlackList";

        /// <summary>
        /// By default 'ViDiGo'
        /// </summary>
        [JsonProperty]
        public string NonTitleAttribute { get; set; } = "ViDiGo";

        /// <summary>
        /// By default 'NonTitle'
        /// </summary>
        [JsonProperty]
        public string NonTitleAttributeValue { get; set; } = "NonTitle";

        /// <summary>
        /// Bit mask ANDed with the numeric block type in PlayerElement; zero black-lists no block
        /// type.
        /// </summary>
        [JsonProperty]
        public int BlackListTypes { get; set; }

        [JsonProperty]
        public List<ReplacementAttributesItem> ReplacementAttributes { get; set; } = new List<ReplacementAttributesItem>();

        [JsonProperty]
        public BroadcastItemSerializationOptions BroadcastItemSerializationOptions { get; set; } = new BroadcastItemSerializationOptions();

        /// <summary>
        /// Serialized like the other public properties under OptOut, but GetConfig overwrites it
        /// with a fixed folder after every read.
        /// </summary>
        public string LogFolderPath { get; set; }
    }
}
