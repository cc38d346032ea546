/*
 * Validates data source requests before they reach the controller. POST and PUT validation re-read
 * the raw request body, deserialize it as a DataSourcePostParameter and check its name and both
 * extended-property collections. GET validation checks only the route key. PUT first checks the
 * key, and then the key replaces whatever DataSourceName the body carries. An empty result means
 * the request passed, and the checks stop at the first group of errors found.
 */
using ElleLix.Historian.ODataV2.V2.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Http.Controllers;
using ElleLix.Historian.Models;

namespace ElleLix.Historian.ODataV2.ModelValidators
{
    /// <summary>
    /// Each public method returns an empty sequence on success, so callers treat any returned item
    /// as a rejection.
    /// </summary>
    public class DataSourceValidator : IEntityValidator
    {
        /// <summary>
        /// Selects the collection name used in error paths and whether the 50-property limit
        /// applies; only DefaultTagExtendedProperties is capped.
        /// </summary>
        private enum PropType
        {
            DefaultTagExtendedProperties,
            DataSourceExtendedProperties
        }

        private const string DataSourceLiteral = "DataSource";

        private const string Key = "key";

        public IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext)
        {
            // POST passes no key, so the DataSourceName from the body is the one that gets
            // validated.
            return CommonValidator(actionContext);
        }

        public IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext)
        {
            List<EntityValidationResponse> errorDetails = new List<EntityValidationResponse>();
            // The "key" entry is read straight from the action arguments, and a null value is
            // reported separately from a blank one.
            if (actionContext.ActionArguments[Key] == null)
            {
                errorDetails.Add(
                    new EntityValidationResponse()
                        { PropertyName = $"{DataSourceLiteral}.{Key}", ErrorMessage = "The key field must be specified." });
            }
            else if (string.IsNullOrWhiteSpace(actionContext.ActionArguments[Key].ToString()))
            {
                errorDetails.Add(
                    new EntityValidationResponse()
                        { PropertyName = $"{DataSourceLiteral}.{Key}", ErrorMessage = "The key field is required." });
            }

            // Key errors end validation here so the body is not parsed for a request that has no
            // usable key.
            if (errorDetails.Count > 0)
            {
                return errorDetails;
            }

            // The key string is handed on as keyName, and CommonValidator then writes it over the
            // body's DataSourceName before checking it.
            return CommonValidator(actionContext, actionContext.ActionArguments[Key]?.ToString());
        }


        /// <summary>
        /// Only the key is checked because a GET carries no body to validate; the two key checks
        /// match PutValidate.
        /// </summary>
        public IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext)
        {
            List<EntityValidationResponse> errorDetails = new List<EntityValidationResponse>();
            if (actionContext.ActionArguments[Key] == null)
            {
                errorDetails.Add(
                    new EntityValidationResponse()
                    { PropertyName = $"{DataSourceLiteral}.{Key}", ErrorMessage = "The key field must be specified." });
            }
            else if (string.IsNullOrWhiteSpace(actionContext.ActionArguments[Key].ToString()))
            {
                errorDetails.Add(
                    new EntityValidationResponse()
                    { PropertyName = $"{DataSourceLiteral}.{Key}", ErrorMessage = "The key field is required." });
            }

            return errorDetails;
        }

        /// <summary>
        /// Returns null for an absent collection or one with no findings, and CommonValidator
        /// treats null as a pass for that collection.
        /// </summary>
        private static List<EntityValidationResponse> ValidateProperties(DataSourceValidator.PropType propType,
            List<V2.Entities.DataSourceExtendedProperty> properties)
        {
            if (properties == null)
            {
                return null;
            }

            // The name built here prefixes every error path below, for example
            // "DefaultTagExtendedProperties.PropertyValue".
            string collectionName = ((propType == PropType.DataSourceExtendedProperties)
                ? "DataSourceExtendedProperties"
                : "DefaultTagExtendedProperties");
            List<EntityValidationResponse> errorDetails = new List<EntityValidationResponse>();
            foreach (var property in properties)
            {
                // All five checks receive the same errorDetails list, and the count is read only
                // after the whole set has run for one property. A single property can therefore
                // report several problems at once, but the next property is never examined.
                TagExtendedPropertyValidator.ValidatePropertyName(property.PropertyName, errorDetails, collectionName);
                // The parsed data type is kept so ValidateValueType can check that the value
                // parses as that type.
                var type =
                    TagExtendedPropertyValidator.ValidatePropertyTypeValue(property.Type, errorDetails, collectionName);
                TagExtendedPropertyValidator.ValidatePropertyValue(property.PropertyName, property.PropertyValue, null,
                    errorDetails, collectionName, true);
                ValidateValueType(type, property, errorDetails, collectionName);
                TagExtendedPropertyValidator.ValidateSecurityScopeInfo(property.PropertyName, property.PropertyValue,
                    errorDetails);
                if (errorDetails.Count > 0)
                {
                    return errorDetails;
                }
            }

            // Grouping uses default string equality, so it is case-sensitive. For names "a", "b",
            // "a" the message is "Duplicate property name(s): a", while "A" and "a" are not
            // counted as duplicates.
            var duplicates = properties.GroupBy(x => x.PropertyName).Where(x => x.Count() > 1).Select(x => x.Key);
            var duplicatesArray = duplicates as string[] ?? duplicates.ToArray();
            if (duplicatesArray.Any())
            {
                errorDetails.Add(new EntityValidationResponse()
                {
                    PropertyName = $"{DataSourceLiteral}.{collectionName}.PropertyName",
                    ErrorMessage = "Duplicate property name(s): " + string.Join(",", duplicatesArray)
                });
                return errorDetails;
            }

            // The limit counts entries after duplicates are rejected, so 51 distinct names fail
            // and 50 pass.
            if (propType == PropType.DefaultTagExtendedProperties && properties.Count > 50)
            {
                errorDetails.Add(new EntityValidationResponse()
                {
                    PropertyName = $"{DataSourceLiteral}.{collectionName}",
                    ErrorMessage = "Can't add more than 50 properties"
                });
                return errorDetails;
            }

            return null;
        }

        /// <summary>
        /// Checks that the text value parses as the declared type, adding at most one error. Types
        /// without a case here need no format check.
        /// </summary>
        private static void ValidateValueType(TagExtendedPropertyDataType type, V2.Entities.DataSourceExtendedProperty property,
            List<EntityValidationResponse> errorDetails, string collectionName)
        {
            bool outResBool;
            DateTimeOffset outResDtOffset;
            double outResDouble;
            Int16 outResInt16;
            Int32 outResInt32;
            Int64 outResInt64;
            Guid outResGuid;
            switch (type)
            {
                case TagExtendedPropertyDataType.Boolean:
                    // bool.TryParse accepts "true" or "false" in any letter case, so "True" passes
                    // but "1" and "yes" fail.
                    if (!bool.TryParse(property.PropertyValue, out outResBool))
                    {
                        errorDetails.Add(new EntityValidationResponse()
                        {
                            PropertyName = $"{collectionName}.PropertyValue",
                            ErrorMessage = "The PropertyValue is not a Boolean as required."
                        });
                        return;
                    }

                    break;

                case TagExtendedPropertyDataType.DateTimeOffset:
                    // The DateTimeOffset and double overloads here take no format provider, so
                    // parsing follows the current culture's formats.
                    if (!DateTimeOffset.TryParse(property.PropertyValue, out outResDtOffset))
                    {
                        errorDetails.Add(new EntityValidationResponse()
                        {
                            PropertyName = $"{collectionName}.PropertyValue",
                            ErrorMessage = "The PropertyValue is not a DateTimeOffset as required."
                        });
                        return;
                    }

                    break;
                case TagExtendedPropertyDataType.Double:
                    if (!double.TryParse(property.PropertyValue, out outResDouble))
                    {
                        errorDetails.Add(new EntityValidationResponse()
                        {
                            PropertyName = $"{collectionName}.PropertyValue",
                            ErrorMessage = "The PropertyValue is not a double as required."
                        });
                        return;
                    }

                    break;
                case TagExtendedPropertyDataType.Int16:
                    // Int16.TryParse also fails on overflow, so "40000" is rejected even though it
                    // is a valid number.
                    if (!Int16.TryParse(property.PropertyValue, out outResInt16))
                    {
                        errorDetails.Add(new EntityValidationResponse()
                        {
                            PropertyName = $"{collectionName}.PropertyValue",
                            ErrorMessage = "The PropertyValue is not an Int16 as required."
                        });
                        return;
                    }

                    break;
                case TagExtendedPropertyDataType.Int32:
                    if (!Int32.TryParse(property.PropertyValue, out outResInt32))
                    {
                        errorDetails.Add(new EntityValidationResponse()
                        {
                            PropertyName = $"{collectionName}.PropertyValue",
                            ErrorMessage = "The PropertyValue is not an Int32 as required."
                        });
                        return;
                    }

                    break;
                case TagExtendedPropertyDataType.Int64:
                    if (!Int64.TryParse(property.PropertyValue, out outResInt64))
                    {
                        errorDetails.Add(new EntityValidationResponse()
                        {
                            PropertyName = $"{collectionName}.PropertyValue",
                            ErrorMessage = "The PropertyValue is not an Int64 as required."
                        });
                        return;
                    }

                    break;
                // A security-group value must parse as a single Guid. This case adds its error
                // without returning early, but nothing else follows in the method either way.
                case TagExtendedPropertyDataType.SecurityGroupList:
                    if (!Guid.TryParse(property.PropertyValue, out outResGuid))
                    {
                        errorDetails.Add(new EntityValidationResponse()
                        {
                            PropertyName = $"{collectionName}.PropertyValue",
                            ErrorMessage = "The PropertyValue is not a Guid as required."
                        });
                    }

                    break;
                default:
                    // else by default, no validation is necessary.
                    break;
            }
        }

        /// <summary>
        /// Shared body validation for POST and PUT. It runs these checks in order: the body, the
        /// name, default-tag properties and then data-source properties. It returns at the first
        /// stage that produces errors, or the empty list when all pass.
        /// </summary>
        private static IEnumerable<EntityValidationResponse> CommonValidator(HttpActionContext actionContext, string keyName = null)
        {
            string requestContent;
            using (var basicContentStream = new MemoryStream())
            {
                // The body is read from the underlying ASP.NET request stored under
                // "MS_HttpContext", not from the Web API content.
                var context = (System.Web.HttpContextBase)actionContext.Request.Properties["MS_HttpContext"];
                // Rewinding to the start lets the whole body be copied no matter where an earlier
                // reader left the stream position.
                context.Request.InputStream.Seek(0, SeekOrigin.Begin);
                context.Request.InputStream.CopyTo(basicContentStream);
                requestContent = Encoding.UTF8.GetString(basicContentStream.ToArray());
            }

            DataSourcePostParameter dataSourcePostParameter = null;
            // An empty or whitespace body is never deserialized, so it ends up reported by the
            // same null check as malformed JSON.
            if (!string.IsNullOrWhiteSpace(requestContent))
            {
                // Malformed JSON leaves the parameter null, which is reported below.
                try
                {
                    dataSourcePostParameter =
                        JsonConvert.DeserializeObject<DataSourcePostParameter>(requestContent);
                }
                catch (JsonException)
                {
                }
            }

            List<EntityValidationResponse> errorDetails = new List<EntityValidationResponse>();
            // A JSON literal "null" also deserializes to null, so it gets this same single error.
            if (dataSourcePostParameter == null)
            {
                errorDetails.Add(new EntityValidationResponse()
                {
                    PropertyName = DataSourceLiteral,
                    ErrorMessage = "The DataSourcePostParameter is invalid or null."
                });
                return errorDetails;
            }

            // Only PUT supplies keyName, and the route key then takes priority over the name in
            // the body.
            if (!string.IsNullOrEmpty(keyName))
            {
                dataSourcePostParameter.DataSourceName = keyName;
            }
            // Validate Non Nullability
            if (string.IsNullOrWhiteSpace(dataSourcePostParameter.DataSourceName))
            {
                errorDetails.Add(new EntityValidationResponse()
                {
                    PropertyName = DataSourceLiteral,
                    ErrorMessage = "The DataSourceName is not specified."
                });
                return errorDetails;
            }

            // Default-tag properties are checked first, so errors in DataSourceExtendedProperties
            // appear only once the default-tag collection passes.
            var defaultTagPropertyErrors =
                ValidateProperties(PropType.DefaultTagExtendedProperties, dataSourcePostParameter.DefaultTagExtendedProperties);
            if (defaultTagPropertyErrors != null)
            {
                return defaultTagPropertyErrors;
            }

            var dataSourcePropertyErrors = ValidateProperties(PropType.DataSourceExtendedProperties,
                dataSourcePostParameter.DataSourceExtendedProperties);
            // When both collections pass, the still-empty errorDetails list is returned, which
            // signals success.
            return dataSourcePropertyErrors ?? errorDetails;
        }
    }
}
