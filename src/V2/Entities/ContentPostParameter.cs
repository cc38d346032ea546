/*
 * Request body for content posts, holding a query, an upsert model and a delete parameter, each of
 * which may be left null.
 */
using ElleLix.Historian.Models;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class ContentPostParameter
    {
        public ContentQueryParameter Query { get; set; }
        public ElleLix.Historian.Models.Content Upsert { get; set; }
        public ContentDeleteParameter Delete { get; set; }
    }
}
