namespace ElleLix.Historian.ODataV2.Serializer
{
    using System.Collections.Generic;
    using System.Dynamic;

    /// <summary>
    /// Extension methods for expando
    /// </summary>
    internal static class ExpandoExtensions
    {
        /// <summary>
        /// Converts an anonymous object to an expando object
        /// </summary>
        /// <param name="anonymousObject">anonymous object to be converted</param>
        /// <returns>expando object of the anonymous object</returns>
        public static ExpandoObject ToExpando(this object anonymousObject)
        {
            IDictionary<string, object> anonymousDictionary = new ExpandoObject();
            // Each public property is copied shallowly. For example, new { Id = 1, Name = "a" }
            // becomes an expando with Id and Name, and nested objects are shared, not cloned.
            foreach(System.ComponentModel.PropertyDescriptor item in System.ComponentModel.TypeDescriptor.GetProperties(anonymousObject))
            {
                anonymousDictionary.Add(item.Name, item.GetValue(anonymousObject));
            }
            // The cast succeeds because the dictionary was created as an ExpandoObject.
            return (ExpandoObject)anonymousDictionary;
        }
    }
}
