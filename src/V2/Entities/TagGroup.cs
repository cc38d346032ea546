namespace ElleLix.Historian.ODataV2.V2.Entities
{
    using System;
    using System.Collections.Generic;
    using ElleLix.Historian.OData.V1.Entities;
    using Microsoft.AspNet.OData;

    /// <summary>
    /// TagGroup defines the attributes that comprise the concept of a folder
    /// structure in Historian.
    /// </summary>
    public class TagGroup
    {
        /// <summary>
        /// Gets or sets unique group ID for the Tag Group.
        /// Guid
        /// </summary>
        public string GroupID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the group name.
        /// </summary>
        public string GroupName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the tag group type.
        /// Owner or Scope
        /// Owner is group has tags buy not subgroups
        /// Scope is group has sub groups
        /// </summary>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets parent group Id.
        /// </summary>
        public string ParentID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the path for the Tag Group
        /// Delimiter is :
        /// Example namespace : sub namespace : leaf.
        /// </summary>
        public string Scope
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets tag group.
        /// </summary>
        public IEnumerable<TagGroup> Groups
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Tag list.
        /// </summary>
        public virtual IEnumerable<Tag> Tags
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets dynamic properties. Can be used to provide non-static columns, 
        /// or to return data from other sources such as additional storage, REST and OPC DA servers.
        /// </summary>
        public Dictionary<string, Object> DynamicProperties
        {
            get;
            set;
        }

        /// <summary>
        /// Convert the model TagGroup.
        /// </summary>
        /// <param name="model">Tag Group to be converted.</param>
        /// <returns>The converted TagGroup.</returns>
        public static TagGroup FromModel(ElleLix.Historian.Models.TagGroup model)
        {
            // There is no null check on model. A null group, including a null entry inside
            // TagGroups, throws NullReferenceException.
            TagGroup groupEntity = new TagGroup
            {
                GroupID = model.GroupID,
                GroupName = model.GroupName,
                ParentID = model.ParentID,
                Scope = model.Scope,
                Type = model.Type
            };
            // A null Tags list leaves Tags null rather than empty, so consumers must check for
            // null. An empty list gives an empty list.
            if (model.Tags != null)
            {
                List<Tag> tagList = new List<Tag>();
                // Tags are converted in their given order, and Tag.FromModel decides how each
                // entry is handled.
                foreach (ElleLix.Historian.Models.Tag tagModel in model.Tags)
                {
                    tagList.Add(Tag.FromModel(tagModel));
                }
                groupEntity.Tags = tagList;
            }
            if (model.TagGroups != null)
            {
                List<TagGroup> groups = new List<TagGroup>();
                // This recurses into child groups, so call depth equals nesting depth. The model
                // hierarchy must be acyclic or this never returns.
                foreach (ElleLix.Historian.Models.TagGroup childGroupModel in model.TagGroups)
                {
                    groups.Add(FromModel(childGroupModel));
                }
                groupEntity.Groups = groups;
            }
            return groupEntity;
        }
    }
}
