using System;
using System.Collections.Generic;
using System.Linq;
using ElleLix.Historian.Models;
using TagModel = ElleLix.Historian.Models.Tag;
using Microsoft.OData.Edm;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    /// <summary>
    /// Tag entity returned by the query service, with its data series exposed as navigable
    /// collections.
    /// </summary>
    public class Tag : IDisposable
    {
        #region Properties
        /// <summary>
        /// Source from which the tag belongs
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Description for this tag
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Unit of this tag
        /// </summary>
        public string EngUnit { get; set; }

        /// <summary>
        /// MAX value
        /// </summary>
        public double EngUnitMax { get; set; }

        /// <summary>
        /// MIN Value
        /// </summary>
        public double EngUnitMin { get; set; }

        /// <summary>
        /// FQN
        /// </summary>
        public string FQN { get; set; }
        /// <summary>
        /// RAW Data
        /// </summary>
        public virtual IEnumerable<ProcessValue> Raw { get; set; }

        /// <summary>
        /// Daily-Summary Data
        /// </summary>
        public virtual IEnumerable<DailySummary> Daily { get; set; }

        /// <summary>
        /// Hourly-Summary Data
        /// </summary>
        public virtual IEnumerable<HourlySummary> Hourly { get; set; }

        /// <summary>
        /// Minutely-Summary Data
        /// </summary>
        public virtual IEnumerable<MinutelySummary> Minutely { get; set; }

        /// <summary>
        /// Type of Interpolation for this tag
        /// </summary>
        public string InterpolationType { get; set; }

        /// <summary>
        /// Message for OFF state
        /// </summary>
        public string MessageOff { get; set; }

        /// <summary>
        /// Message for On state
        /// </summary>
        public string MessageOn { get; set; }

        /// <summary>
        /// Name of the tag
        /// </summary>
        public string TagName { get; set; }

        /// <summary>
        /// Data type of the tag
        /// </summary>
        public string TagType { get; set; }

        /// <summary>
        /// Addition attributes for this tag
        /// </summary>
        public Dictionary<string, object> ExtendedProperties { get; set; }
        #endregion

        public static Tag FromModel(TagModel model)
        {
            // A null model gives an empty Tag instead of an exception: strings and collections are
            // null, and EngUnitMin and EngUnitMax are 0.
            if (model == null)
            {
                return new Tag();
            }
            // Raw, Minutely, Hourly and Daily are never set here, so they stay null after mapping.
            Tag tag = new Tag
            {
                FQN = model.FQN,
                Source = model.Source,
                TagName = model.TagName,
                EngUnit = model.EngUnit,
                EngUnitMin = model.EngUnitMin,
                EngUnitMax = model.EngUnitMax,
                TagType = model.TagType,
                InterpolationType = model.InterpolationType,
                MessageOff = model.MessageOff,
                MessageOn = model.MessageOn,
                Description = model.Description
            };

            // Only a non-null dictionary is assigned. Otherwise ExtendedProperties keeps its
            // default of null rather than becoming an empty dictionary.
            if (model.ExtendedProperties != null)
            {
                tag.ExtendedProperties = model.ExtendedProperties;
            }
            return tag;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This class has no finalizer; the call keeps the standard pattern intact for
            // subclasses that add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty hook for subclasses that hold resources; this class itself holds none to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
