/*
 * Checks the arguments of tag extended property requests and returns a list of error entries
 * instead of throwing; an empty list means the request passed. PostValidate checks the body's FQN,
 * name, type and text or value. PutValidate takes FQN and name from the keyFqn and keyPropertyName
 * action arguments and checks the body's text or value against that name, while GetValidate checks
 * only those two keys. Each entry names the failing field as a path such as
 * tagExtendedProperty.FQN. The internal static helpers take that path prefix as a parameter, and
 * ValidatePropertyValue also takes a dataSource switch that changes the path and wording of its
 * messages.
 */
namespace ElleLix.Historian.ODataV2.ModelValidators
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web.Http.Controllers;
    using ElleLix.Historian.Models;
    using ElleLix.Historian.ODataV2.V2.Entities;

    /// <summary>
    /// TagExtendedPropertyValidator class.
    /// </summary>
    public class TagExtendedPropertyValidator : IEntityValidator
    {
        /// <summary>
        /// Key of the body in ActionArguments and the default prefix of error paths.
        /// </summary>
        private const string TagExtendedPropertyLiteral = "tagExtendedProperty";

        /// <summary>
        /// A name must start with an ASCII letter followed by letters, digits or underscores: Tag_1
        /// passes, while 1Tag and tag-x fail.
        /// </summary>
        private static readonly Regex PropertyNameRegExpression = new Regex("^[a-zA-Z][a-zA-Z0-9_]*$");

        /// <summary>
        /// Matches when text starts or ends with whitespace, so " abc" and "abc " match, "a b" does
        /// not, and an empty string does not either.
        /// </summary>
        private static readonly Regex PropertyValueWhiteSpaceRegExpression = new Regex(@"^\s+|\s+$");

        /// <summary>
        /// PostValidate method.
        /// </summary>
        /// <param name="actionContext">action context.</param>
        public IEnumerable<EntityValidationResponse> PostValidate(HttpActionContext actionContext)
        {
            var errorDetails = new List<EntityValidationResponse>();

            if (!(actionContext.ActionArguments[TagExtendedPropertyLiteral] is V2.Entities.TagExtendedProperty tagExtendedProperty))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = TagExtendedPropertyLiteral,
                    ErrorMessage = "The TagExtendedProperty is invalid or null.",
                });

                return errorDetails;
            }

            // On create the FQN comes from the body; whitespace-only counts as missing.
            if (string.IsNullOrWhiteSpace(tagExtendedProperty.FQN))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{TagExtendedPropertyLiteral}.FQN",
                    ErrorMessage = "The FQN field is required.",
                });
            }

            // The same PropertyName also selects the alias rule in ValidatePropertyValue and the
            // location rule in ValidateSecurityScopeInfo, and those run even when the name itself
            // failed here.
            ValidatePropertyName(tagExtendedProperty.PropertyName, errorDetails);

            // Ignoring return value since in case of error instance will not be thrown from this method.
            ValidatePropertyTypeValue(tagExtendedProperty.Type, errorDetails);

            ValidatePropertyValue(tagExtendedProperty.PropertyName, tagExtendedProperty.Text, tagExtendedProperty.Value, errorDetails);

            ValidateSecurityScopeInfo(tagExtendedProperty.PropertyName, tagExtendedProperty.Text, errorDetails);

            return errorDetails;
        }

        /// <summary>
        /// PutValidate method.
        /// </summary>
        /// <param name="actionContext">action context.</param>
        public IEnumerable<EntityValidationResponse> PutValidate(HttpActionContext actionContext)
        {
            var errorDetails = new List<EntityValidationResponse>();

            if (!(actionContext.ActionArguments[TagExtendedPropertyLiteral] is V2.Entities.TagExtendedProperty tagExtendedProperty))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = TagExtendedPropertyLiteral,
                    ErrorMessage = "The TagExtendedProperty is invalid or null.",
                });

                return errorDetails;
            }

            // A null key and a blank key get different messages; both point at
            // tagExtendedProperty.FQN.
            if (actionContext.ActionArguments["keyFqn"] == null)
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{TagExtendedPropertyLiteral}.FQN",
                    ErrorMessage = "The FQN field is null. Or a wrong syntax near FQN.",
                });
            }
            else if (string.IsNullOrWhiteSpace(actionContext.ActionArguments["keyFqn"].ToString()))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{TagExtendedPropertyLiteral}.FQN",
                    ErrorMessage = "The FQN field is required.",
                });
            }

            if (actionContext.ActionArguments["keyPropertyName"] == null)
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{TagExtendedPropertyLiteral}.PropertyName",
                    ErrorMessage = "The PropertyName field is null. Or a wrong syntax near PropertyName.",
                });
            }
            else
            {
                // A present key name goes through the same pattern and length rules as on create.
                ValidatePropertyName(actionContext.ActionArguments["keyPropertyName"].ToString(), errorDetails);
            }

            // The alias rule, like the location rule below, uses the key name, which the update
            // stores in place of the body's name.
            ValidatePropertyValue((string)actionContext.ActionArguments["keyPropertyName"], tagExtendedProperty.Text, tagExtendedProperty.Value, errorDetails);

            ValidateSecurityScopeInfo((string)actionContext.ActionArguments["keyPropertyName"], tagExtendedProperty.Text, errorDetails);

            return errorDetails;
        }

        /// <summary>
        /// GetValidate method.
        /// </summary>
        /// <param name="actionContext">action context.</param>
        public IEnumerable<EntityValidationResponse> GetValidate(HttpActionContext actionContext)
        {
            var errorDetails = new List<EntityValidationResponse>();

            if (actionContext.ActionArguments["keyFqn"] == null)
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{TagExtendedPropertyLiteral}.FQN",
                    ErrorMessage = "The FQN field is null. Or a wrong syntax near FQN.",
                });
            }
            else if (string.IsNullOrWhiteSpace(actionContext.ActionArguments["keyFqn"].ToString()))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{TagExtendedPropertyLiteral}.FQN",
                    ErrorMessage = "The FQN field is required.",
                });
            }

            if (actionContext.ActionArguments["keyPropertyName"] == null)
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{TagExtendedPropertyLiteral}.PropertyName",
                    ErrorMessage = "The PropertyName field is null. Or a wrong syntax near PropertyName.",
                });
            }
            else
            {
                ValidatePropertyName(actionContext.ActionArguments["keyPropertyName"].ToString(), errorDetails);
            }

            return errorDetails;
        }

        /// <summary>
        /// Checks run in the order required, pattern, length and stop at the first failure, so each
        /// call adds at most one entry: a 60-character name with a hyphen reports only the pattern
        /// error. literal changes the error path prefix.
        /// </summary>
        internal static void ValidatePropertyName(string propertyName, List<EntityValidationResponse> errorDetails, string literal = TagExtendedPropertyLiteral)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{literal}.PropertyName",
                    ErrorMessage = "The PropertyName field is required.",
                });

                return;
            }

            if (!PropertyNameRegExpression.Match(propertyName).Success)
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{literal}.PropertyName",
                    ErrorMessage = "The PropertyName is invalid. It can only have alpha numeric characters with underscores and the first letter can only be an alphabet.",
                });

                return;
            }

            // 50 characters pass; 51 fail.
            if (propertyName.Length > 50)
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{literal}.PropertyName",
                    ErrorMessage = "The PropertyName cannot have more than 50 characters.",
                });
            }
        }

        /// <summary>
        /// Returns the enum value matched by name, ignoring case, or the type's default when the
        /// text is blank or does not parse; only errorDetails tells a real default from a failure.
        /// </summary>
        internal static TagExtendedPropertyDataType ValidatePropertyTypeValue(string propertyType, List<EntityValidationResponse> errorDetails, string literal = TagExtendedPropertyLiteral)
        {
            TagExtendedPropertyDataType result = default(TagExtendedPropertyDataType);

            if (string.IsNullOrWhiteSpace(propertyType))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{literal}.Type",
                    ErrorMessage = "Type of Property cannot be null. Please verify and try again.",
                });
            }
            else if (!System.Enum.TryParse(propertyType, true, out result))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = $"{literal}.Type",
                    ErrorMessage = "Invalid Property Type.",
                });
            }

            return result;
        }

        /// <summary>
        /// Text and value are alternatives, and at least one must be set; value is checked only for
        /// being null. Rules run in the order both null, text length, surrounding whitespace, alias
        /// brackets, and the first three return on failure, so each call adds at most one entry.
        /// With dataSource set, errors point at literal.Value and speak of Value instead of Text.
        /// </summary>
        internal static void ValidatePropertyValue(string propertyName, string text, double? value, List<EntityValidationResponse> errorDetails, string literal = TagExtendedPropertyLiteral, bool dataSource = false)
        {
            if (text == null && value == null)
            {
                if (dataSource)
                {
                    errorDetails.Add(new EntityValidationResponse
                    {
                        PropertyName = $"{literal}.Value",
                        ErrorMessage = "Value cannot be null.",
                    });
                }
                else
                {
                    errorDetails.Add(new EntityValidationResponse
                    {
                        PropertyName = $"{literal}.Text / {literal}.Value",
                        ErrorMessage = "Both Text and Value cannot be null. Please assign value to any of these.",
                    });
                }

                return;
            }

            // Up to 512 characters pass; 513 fail.
            if (text != null && text.Length > 512)
            {
                if (dataSource)
                {
                    errorDetails.Add(new EntityValidationResponse
                    {
                        PropertyName = $"{literal}.Value",
                        ErrorMessage = "Value cannot have more than 512 characters",
                    });
                }
                else
                {
                    errorDetails.Add(new EntityValidationResponse
                    {
                        PropertyName = $"{literal}.Text / {literal}.Value",
                        ErrorMessage = "Text cannot have more than 512 characters",
                    });
                }

                return;
            }

            // Whitespace-only text such as " " also fails here, since it starts with whitespace.
            if (text != null && PropertyValueWhiteSpaceRegExpression.Match(text).Success)
            {
                if (dataSource)
                {
                    errorDetails.Add(new EntityValidationResponse
                    {
                        PropertyName = $"{literal}.Value",
                        ErrorMessage = "Value cannot have leading or trailing whitespace",
                    });
                }
                else
                {
                    errorDetails.Add(new EntityValidationResponse
                    {
                        PropertyName = $"{literal}.Text / {literal}.Value",
                        ErrorMessage = "Text cannot have leading or trailing whitespace",
                    });
                }

                return;
            }

            // Applies only when the name is alias in any casing, such as Alias or ALIAS, and the
            // text is non-blank; a single '[' or ']' anywhere, as in tag[1], is enough to fail.
            if (!string.IsNullOrWhiteSpace(propertyName) && propertyName.Equals("alias", System.StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(text))
            {
                if (text.Contains('[') || text.Contains(']'))
                {
                    if (dataSource)
                    {
                        errorDetails.Add(new EntityValidationResponse
                        {
                            PropertyName = $"{literal}.Value",
                            ErrorMessage = "Alias can't have '[' and ']' characters",
                        });
                    }
                    else
                    {
                        errorDetails.Add(new EntityValidationResponse
                        {
                            PropertyName = $"{literal}.Text",
                            ErrorMessage = "Alias can't have '[' and ']' characters",
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Applies only to a non-blank value of a property named location, in any casing. Spaces
        /// are removed before looking for //, so "a/ /b" fails just as "a//b" does, while "a/b"
        /// passes. The error path is the property name as given, without the tagExtendedProperty
        /// prefix.
        /// </summary>
        internal static void ValidateSecurityScopeInfo(string propertyName, string propertyValue, List<EntityValidationResponse> errorDetails)
        {
            if (string.IsNullOrWhiteSpace(propertyName) || !propertyName.Equals("location", System.StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrWhiteSpace(propertyValue))
            {
                return;
            }

            if (propertyValue.Replace(" ", string.Empty).Contains(@"//"))
            {
                errorDetails.Add(new EntityValidationResponse
                {
                    PropertyName = propertyName,
                    ErrorMessage = "Invalid SecurityScope/location value. SecurityScope/location cannot have empty or null values between '/' characters.",
                });
            }
        }
    }
}
