/*
 * Scans an element's user attributes once, in document order, to set the black-list and non-title
 * flags and to pick artist and title replacement values for its media type. Each check runs only
 * when its config names are non-empty, and it is switched off after the first attribute with that
 * name, so later duplicates are ignored. The scan stops once every check is done, on a black-list
 * hit, or on non-title once black-list is settled.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using CommonUtils.Annotations;
using Solrovan;
using ViDiGoIntegrationBL.Config.Items;
using ViDiGoIntegrationBL.Logic.Utils;

namespace ViDiGoIntegrationBL.Logic.Items
{
    internal class UserAttributesParseResult
    {
        public bool IsInBlackList { get; private set; }

        public bool IsNonTitle { get; private set; }

        [CanBeNull]
        public string ReplaceArtistValue { get; private set; }

        [CanBeNull]
        public string ReplaceTitleValue { get; private set; }

        public static UserAttributesParseResult Build([NotNull] IEnumerable<XElement> user_attribs_elements, MediaType media_type, [NotNull] ViDiGoPluginConfig config)
        {
            var result = new UserAttributesParseResult();

            // An empty attribute name or value disables that check entirely, and its flag stays
            // false.
            var check_black_list = !string.IsNullOrEmpty(config.BlackListAttribute) && !string.IsNullOrEmpty(config.BlackListAttributeValue);
            var check_non_title = !string.IsNullOrEmpty(config.NonTitleAttribute) && !string.IsNullOrEmpty(config.NonTitleAttributeValue);

            var replacement_attribute = config.ReplacementAttributes.GetReplacementAttribute(media_type);

            var artist_attribute = replacement_attribute.ArtistAttribute;
            var use_artist_attribute_value = !string.IsNullOrEmpty(artist_attribute);

            var title_attribute = replacement_attribute.TitleAttribute;
            var use_title_attribute_value = !string.IsNullOrEmpty(title_attribute);

            foreach (var attrib_element in user_attribs_elements)
            {
                // exit if all checks ended
                if (!check_black_list && !check_non_title && !use_title_attribute_value && !use_artist_attribute_value)
                {
                    break;
                }

                var attrib_name = attrib_element.Element("Name")?.Value;
                var attrib_value = attrib_element.Element("Value")?.Value;

                if (check_black_list && attrib_name == config.BlackListAttribute)
                {
                    // Only the first attribute with this name decides, so a later duplicate
                    // carrying the black-list value is ignored; a match stops reading the
                    // remaining attributes.
                    result.IsInBlackList = (attrib_value == config.BlackListAttributeValue);
                    check_black_list = false;

                    // stop if in Black List
                    if (result.IsInBlackList)
                    {
                        break;
                    }
                }

                // Non-title stops the scan only once black-list is settled, since a later
                // black-list attribute must still be able to win.
                if (check_non_title && attrib_name == config.NonTitleAttribute)
                {
                    result.IsNonTitle = (attrib_value == config.NonTitleAttributeValue);
                    check_non_title = false;

                    // stop if Non-title
                    if (!check_black_list && result.IsNonTitle)
                    {
                        break;
                    }
                }

                // skip replacement attributes while non-title and black list is still checked
                if (result.IsNonTitle && check_black_list)
                {
                    // Non-title output ignores replacements, so they are not collected while
                    // black-list is still pending.
                    continue;
                }

                if (use_artist_attribute_value && attrib_name == artist_attribute)
                {
                    // Stores the value even when there is no Value child (null), which ToJObject
                    // treats as no replacement; continue keeps the same attribute from also
                    // serving as the title source.
                    result.ReplaceArtistValue = attrib_value;
                    use_artist_attribute_value = false;
                    continue;
                }

                if (use_title_attribute_value && attrib_name == title_attribute)
                {
                    result.ReplaceTitleValue = attrib_value;
                    use_title_attribute_value = false;
                }
            }

            // With no matching attributes, both flags stay false and both replacements stay null.
            return result;
        }
    }
}
