using System.Collections.Generic;
using System.Linq;
using Solrovan;
using ViDiGoIntegrationBL.Config.Items;

namespace ViDiGoIntegrationBL.Logic.Utils
{
    public static class ReplacementAttributesItemExtensions
    {
        public static ReplacementAttributesItem GetReplacementAttribute(this IEnumerable<ReplacementAttributesItem> items, MediaType media_type)
        {
            // Zero media type means no specific type, so an item with empty attribute names is
            // returned.
            if (media_type != MediaType.UnDef)
            {
                var found = items.FirstOrDefault(x => x.Type == media_type);

                // An unconfigured type still gets an item carrying that type, so callers never
                // receive null.
                if (found == null)
                {
                    return new ReplacementAttributesItem() { Type = media_type };
                }

                return found;
            }

            // Return default (empty) values
            return new ReplacementAttributesItem();
        }
    }
}
