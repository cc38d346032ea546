/*
 * Extends the tag extended property with three nullable search flags, so a post can leave any of
 * them unset.
 */
using ElleLix.Historian.Models;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    public class PostTagExtendedProperty : TagExtendedProperty
    {
        #region Properties

        public bool? Searchable { get; set; }
        public bool? Facetable { get; set; }
        public bool? SubstringSearchable { get; set; }

        #endregion Properties
    }
}
