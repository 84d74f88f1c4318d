/*
 * Maps one media type to the names of the user attributes whose values replace an element's title
 * and artist. Each setter returns early on an unchanged value and otherwise raises a
 * property-change notification through the base class, so listeners hear only of real changes.
 */
using System.ComponentModel;
using CommonUtils;
using Solrovan;
using Newtonsoft.Json;

namespace ViDiGoIntegrationBL.Config.Items
{
    [JsonObject(MemberSerialization.OptOut)]
    public class ReplacementAttributesItem : BaseNotifier
    {
        private MediaType _type;

        [JsonProperty]
        [DefaultValue(MediaType.UnDef)]
        public MediaType Type
        {
            get { return _type; }
            set
            {
                if (value == _type)
                {
                    return;
                }

                _type = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts empty; an empty title or artist attribute name makes UserAttributesParseResult
        /// skip that replacement for this media type.
        /// </summary>
        private string _titleAttribute = string.Empty;

        [JsonProperty]
        [DefaultValue("")]
        public string TitleAttribute
        {
            get { return _titleAttribute; }
            set
            {
                if (value == _titleAttribute)
                {
                    return;
                }

                _titleAttribute = value;
                OnPropertyChanged();
            }
        }
        private string _artistAttribute = string.Empty;

        [JsonProperty]
        [DefaultValue("")]
        public string ArtistAttribute
        {
            get { return _artistAttribute; }
            set
            {
                if (value == _artistAttribute)
                {
                    return;
                }

                _artistAttribute = value;
                OnPropertyChanged();
            }
        }
    }
}
