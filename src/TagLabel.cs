/*
 * Groups a sequence of tags with a shared source, prefix and suffix string; plain data, no
 * behavior.
 */
using System.Collections.Generic;
using System.Web;
using ElleLix.Historian.ODataV2.V2.Entities;

namespace ElleLix.Historian.ODataV2
{
    public class TagLabel
    {
        public string CommonSource { get; set; }

        public string CommonPrefix { get; set; }

        public string CommonSuffix { get; set; }

        public IEnumerable<Tag> Tags { get; set; }
    }
}
