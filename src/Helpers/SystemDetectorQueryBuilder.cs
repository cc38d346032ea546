/*
 * Turns a parsed OData $filter tree into a where-clause string of the form c['name'] = value and
 * appends it to the WhereClause of the passed parameters object. BuildWhereClause starts a
 * recursive walk. InternalBuildWhereClause handles each binary node's left side,
 * BuildWhereClauseByRightNode its right side, and InternalBuildGroupClause handles nested and/or
 * nodes. Text is written straight into the shared WhereClause as the walk goes, so left parts land
 * before right parts, and AppendWhereClause puts a joiner such as And or Or only between non-blank
 * pieces. Comparisons on plain properties become parenthesized clauses, while function calls
 * address a derived $name_Normalized field and lower-case their constants.
 */
namespace ElleLix.Historian.ODataV2.Helpers
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using Microsoft.AspNet.OData.Query;
    using Microsoft.OData.Edm;
    using Microsoft.OData.UriParser;
    using ElleLix.Historian.Models.SystemDetectorManagement;

    /// <summary>
    /// Provides methods to build the System detector query using OData filter clause.
    /// </summary>
    public static class SystemDetectorQueryBuilder
    {
        /// <summary>
        /// Builds the where clause for the search statistics query using OData filter clause.
        /// </summary>
        /// <param name="filterQueryOption">OData filter query.</param>
        /// <param name="systemDetectorParameters">Object which contains the selected OData query options and will contain the resulting where clause that is built out of the filter query option.</param>
        public static void BuildWhereClause(FilterQueryOption filterQueryOption, SystemDetectorParameters systemDetectorParameters)
        {
            // With no $filter the WhereClause is left as it was; text is only ever appended to an
            // existing WhereClause, so a caller wanting a fresh clause has to clear it first.
            if (filterQueryOption == null)
            {
                return;
            }

            InternalBuildWhereClause(filterQueryOption.FilterClause.Expression, systemDetectorParameters);
        }

        #region private methods
        /// <summary>
        /// Writes the clause for one node into WhereClause. operatorKind is the parent's joiner
        /// name, such as "And", and is only used when text is already there; it is null at the
        /// root, so the first clause gets no joiner. A bare function call used as the whole filter,
        /// such as contains(Name,'x'), becomes CONTAINS(c['$Name_Normalized'], 'x').
        /// </summary>
        private static void InternalBuildWhereClause(SingleValueNode node, SystemDetectorParameters systemDetectorParameters, string operatorKind = null)
        {
            string result = null;

            if (node is SingleValueFunctionCallNode)
            {
                result = BuildFromFunctionNode(node as SingleValueFunctionCallNode);
            }
            else
            {
                var operatorNode = node as BinaryOperatorNode;
                // Nodes that are neither function calls nor binary operators produce no text.
                if (operatorNode == null)
                {
                    systemDetectorParameters.WhereClause += result;
                    return;
                }

                var left = operatorNode.Left;
                var right = operatorNode.Right;

                // Example: in tolower(Name) eq 'ABC' this puts c['$Name_Normalized'] into result,
                // and the right-side constant then adds = 'abc', giving c['$Name_Normalized'] =
                // 'abc' with no parentheses.
                if (left is SingleValueFunctionCallNode)
                {
                    result += BuildFromFunctionNode(left as SingleValueFunctionCallNode);
                }
                else if (left is SingleValuePropertyAccessNode)
                {
                    // A property compared with a constant is complete on its own, for example
                    // Count gt 5 gives (c['Count'] > 5), so it is appended at once and the right
                    // side is not visited again.
                    AppendWhereClause(systemDetectorParameters, operatorKind, BuildFromPropertyNode(left as SingleValuePropertyAccessNode, right, operatorNode.OperatorKind, systemDetectorParameters));
                    return;
                }
                else if (left is SingleValueOpenPropertyAccessNode)
                {
                    AppendWhereClause(systemDetectorParameters, operatorKind, BuildFromPropertyNode(left as SingleValueOpenPropertyAccessNode, right, operatorNode.OperatorKind, systemDetectorParameters));
                    return;
                }
                else if (left is ConvertNode)
                {
                    // A ConvertNode around the property is unwrapped so the same property path
                    // applies.
                    var convertedNode = ((ConvertNode)left).Source;
                    if (convertedNode is SingleValuePropertyAccessNode)
                    {
                        AppendWhereClause(systemDetectorParameters, operatorKind, BuildFromPropertyNode(convertedNode as SingleValuePropertyAccessNode, right, operatorNode.OperatorKind, systemDetectorParameters));
                        return;
                    }
                    else if (convertedNode is SingleValueOpenPropertyAccessNode)
                    {
                        AppendWhereClause(systemDetectorParameters, operatorKind, BuildFromPropertyNode(convertedNode as SingleValueOpenPropertyAccessNode, right, operatorNode.OperatorKind, systemDetectorParameters));
                        return;
                    }
                    // A converted comparison is joined to prior text by this node's joiner too.
                    InternalBuildWhereClause(convertedNode, systemDetectorParameters, operatorKind);
                }
                else if (left is BinaryOperatorNode)
                {
                    // The left subtree writes into WhereClause directly before the right side is
                    // handled, keeping left-to-right order, joined by this node's own joiner.
                    InternalBuildGroupClause(left, systemDetectorParameters, operatorKind, operatorNode.OperatorKind);
                }

                // For a logical node such as "a eq 1 and b eq 2", the right side recurses with
                // "And" as its joiner, giving "(c['a'] = 1) And (c['b'] = 2)"; an or under an and
                // is put in parentheses, as And binds first.
                result = BuildWhereClauseByRightNode(systemDetectorParameters, result, operatorNode, right);
            }

            // result holds what a function-call left side and the right side produced; when both
            // sides were written straight into WhereClause it is null and nothing more is added.
            AppendWhereClause(systemDetectorParameters, operatorKind, result);
        }

        /// <summary>
        /// Adds the right operand's text to result, or for nested logical and some converted nodes
        /// writes it straight into WhereClause; the returned result is appended by the caller.
        /// </summary>
        private static string BuildWhereClauseByRightNode(SystemDetectorParameters systemDetectorParameters, string result, BinaryOperatorNode operatorNode, SingleValueNode right)
        {
            if (right is SingleValueFunctionCallNode)
            {
                // A right-hand function call is joined by the comparison symbol, or for And and
                // Or, which have none, by the operator name: contains(a,'x') and contains(b,'y')
                // gives CONTAINS(c['$a_Normalized'], 'x') And CONTAINS(c['$b_Normalized'], 'y').
                var comparisonString = GetOperatorStringFromOperatorKind(operatorNode.OperatorKind);
                result += " " + (comparisonString.Length > 0 ? comparisonString : operatorNode.OperatorKind.ToString());
                result += " " + BuildFromFunctionNode(right as SingleValueFunctionCallNode);
            }
            else if (right is BinaryOperatorNode)
            {
                // This node's operator name is passed as the joiner, so the nested clause follows
                // the left side's text with And or Or between them.
                InternalBuildGroupClause(right, systemDetectorParameters, operatorNode.OperatorKind.ToString(), operatorNode.OperatorKind);
            }
            else if (right is ConvertNode)
            {
                var convertedNode = ((ConvertNode)right).Source;
                if (convertedNode is SingleValuePropertyAccessNode)
                {
                    result += " " + operatorNode.OperatorKind;
                    result = BuildFromPropertyNode(convertedNode as SingleValuePropertyAccessNode, right, operatorNode.OperatorKind, systemDetectorParameters);
                }
                else if (convertedNode is SingleValueOpenPropertyAccessNode)
                {
                    result += " " + operatorNode.OperatorKind;
                    result = BuildFromPropertyNode(convertedNode as SingleValueOpenPropertyAccessNode, right, operatorNode.OperatorKind, systemDetectorParameters);
                }
                else
                {
                    // Other converted operands are built directly into WhereClause, with this
                    // node's operator name as the joiner.
                    InternalBuildWhereClause(convertedNode, systemDetectorParameters, operatorNode.OperatorKind.ToString());
                }
            }
            else if (right is ConstantNode)
            {
                // Constants after a function call are lowered to match the lower-case stored
                // values; null becomes the text 'null', and true or false stay unquoted.
                var propertyValue = (right as ConstantNode).Value?.ToString().ToLowerInvariant() ?? "null";
                var operatorString = GetOperatorStringFromOperatorKind(operatorNode.OperatorKind);
                // Example: the constant O'Brien after tolower(Name) eq becomes = 'o\'brien',
                // lowered first and escaped afterwards.
                result += " " + operatorString + ((right as ConstantNode).Value is bool ? " " + propertyValue : " '" + EscapeStringValue(propertyValue) + "'");
            }

            return result;
        }

        /// <summary>
        /// Builds an and/or subexpression; an or under an and goes in parentheses, as And binds first.
        /// </summary>
        private static void InternalBuildGroupClause(SingleValueNode node, SystemDetectorParameters systemDetectorParameters, string operatorKind, BinaryOperatorKind parentOperatorKind)
        {
            // Only an Or directly under an And needs wrapping. And under And, Or under Or and And
            // under Or read the same without parentheses, so they are built in place with the
            // given joiner.
            if (parentOperatorKind != BinaryOperatorKind.And || ((BinaryOperatorNode)node).OperatorKind != BinaryOperatorKind.Or)
            {
                InternalBuildWhereClause(node, systemDetectorParameters, operatorKind);
                return;
            }

            // The group is built on its own by clearing WhereClause and restoring it afterwards,
            // so only the group's text gets parentheses; otherwise the earlier outer text would be
            // wrapped too. Example: a eq 1 and (b eq 2 or c eq 3) gives (c['a'] = 1) And ((c['b']
            // = 2) Or (c['c'] = 3)).
            var outerClause = systemDetectorParameters.WhereClause;
            systemDetectorParameters.WhereClause = null;
            // No joiner is passed here, so the group's first clause carries none; the joiner is
            // added once, outside the parentheses.
            InternalBuildWhereClause(node, systemDetectorParameters);
            var groupClause = systemDetectorParameters.WhereClause;
            systemDetectorParameters.WhereClause = outerClause;
            // A blank group is appended unwrapped, so no empty () appears, and being blank it adds
            // no joiner either.
            AppendWhereClause(systemDetectorParameters, operatorKind, string.IsNullOrWhiteSpace(groupClause) ? groupClause : $"({groupClause})");
        }

        private static void AppendWhereClause(SystemDetectorParameters systemDetectorParameters, string operatorKind, string result)
        {
            // The joiner goes in only when the joiner, the new text and the existing text are all
            // non-blank, so the first clause gets no leading And and an empty piece leaves none
            // dangling. Example: "(c['a'] = 1)" plus joiner "And" and result "(c['b'] = 2)" gives
            // "(c['a'] = 1) And (c['b'] = 2)".
            if (!string.IsNullOrWhiteSpace(operatorKind) && !string.IsNullOrWhiteSpace(result) && !string.IsNullOrWhiteSpace(systemDetectorParameters.WhereClause))
            {
                systemDetectorParameters.WhereClause += " " + operatorKind + " " + result;
            }
            else
            {
                systemDetectorParameters.WhereClause += result;
            }
        }

        /// <summary>
        /// Builds a clause only when the right side is a constant or a ConvertNode around one; any
        /// other right side, such as another property, gives an empty string, which adds no text.
        /// </summary>
        private static string BuildFromPropertyNode(SingleValuePropertyAccessNode left, SingleValueNode right, BinaryOperatorKind operatorKind, SystemDetectorParameters request)
        {
            var result = string.Empty;
            if (right is ConstantNode)
            {
                result = BuildSingleClause(left, right as ConstantNode, operatorKind, request);
            }

            var convertedNode = (right as ConvertNode)?.Source;
            if (convertedNode is ConstantNode)
            {
                result = BuildSingleClause(left, convertedNode as ConstantNode, operatorKind, request);
            }

            return result;
        }

        /// <summary>
        /// Same as the overload above, for open properties addressed by their name.
        /// </summary>
        private static string BuildFromPropertyNode(SingleValueOpenPropertyAccessNode left, SingleValueNode right, BinaryOperatorKind operatorKind, SystemDetectorParameters request)
        {
            var result = string.Empty;
            if (right is ConstantNode)
            {
                result = BuildSingleClause(left, right as ConstantNode, operatorKind, request);
            }

            var convertedNode = (right as ConvertNode)?.Source;
            if (convertedNode is ConstantNode)
            {
                result = BuildSingleClause(left, convertedNode as ConstantNode, operatorKind, request);
            }

            return result;
        }

        private static string BuildSingleClause(SingleValuePropertyAccessNode propertyNode, ConstantNode valueNode, BinaryOperatorKind operatorKind, SystemDetectorParameters request)
        {
            return InternalBuildSingleClause(propertyNode.Property.Name, valueNode, operatorKind, request);
        }

        private static string BuildSingleClause(SingleValueOpenPropertyAccessNode propertyNode, ConstantNode valueNode, BinaryOperatorKind operatorKind, SystemDetectorParameters request)
        {
            return InternalBuildSingleClause(propertyNode.Name, valueNode, operatorKind, request);
        }

        /// <summary>
        /// Writes one comparison as a parenthesized clause on the raw property name, not the
        /// _Normalized field used for function calls.
        /// </summary>
        private static string InternalBuildSingleClause(string propertyName, ConstantNode valueNode, BinaryOperatorKind operatorKind, SystemDetectorParameters request)
        {
            var operatorString = GetOperatorStringFromOperatorKind(operatorKind);
            // A null constant turns into the text "null" for the non-equality cases below; numbers
            // are written with the invariant culture.
            var propertyValue = (valueNode.Value as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? valueNode.Value?.ToString() ?? "null";

            // Only eq and ne against null become IS NULL / IS NOT NULL.
            if (valueNode.Value == null)
            {
                if (operatorKind == BinaryOperatorKind.Equal)
                {
                    return $"(c['{EscapeStringValue(propertyName)}'] IS NULL)";
                }
                else if (operatorKind == BinaryOperatorKind.NotEqual)
                {
                    return $"(c['{EscapeStringValue(propertyName)}'] IS NOT NULL)";
                }
            }

            // Numbers go unquoted: 5 gives "(c['x'] = 5)", while the text 'abc' or '5' stays quoted.
            if (!(valueNode.Value is string) && decimal.TryParse(propertyValue, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal numericValue))
            {
                // NumberStyles.Float accepts signs, decimal points and exponents, so 2.5 and 1E+20
                // both stay unquoted.
                return "(" + $"c['{EscapeStringValue(propertyName)}']" + $" {operatorString} {propertyValue}" + ")";
            }

            // Values that are not numeric, including every string and a bool formatted as True or
            // False, are quoted and escaped: Flag eq true gives (c['Flag'] = 'True').
            return "(" + $"c['{EscapeStringValue(propertyName)}']" + $" {operatorString} '{EscapeStringValue(propertyValue)}'" + ")";
        }

        private static string EscapeStringValue(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: O'Brien becomes O\'Brien and a\b becomes a\\b.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static string GetOperatorStringFromOperatorKind(BinaryOperatorKind operatorKind)
        {
            // Only the six comparison kinds map to symbols; And, Or and every other kind give an
            // empty string, which BuildWhereClauseByRightNode replaces with the kind's name when
            // it joins function calls.
            var result = string.Empty;
            switch (operatorKind)
            {
                case BinaryOperatorKind.Equal:
                    result = "=";
                    break;

                case BinaryOperatorKind.NotEqual:
                    result = "!=";
                    break;

                case BinaryOperatorKind.GreaterThan:
                    result = ">";
                    break;

                case BinaryOperatorKind.GreaterThanOrEqual:
                    result = ">=";
                    break;

                case BinaryOperatorKind.LessThan:
                    result = "<";
                    break;

                case BinaryOperatorKind.LessThanOrEqual:
                    result = "<=";
                    break;
            }

            return result;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase", Justification = "Values are normalized to lower case and stored in document database")]
        private static string BuildFromFunctionNode(SingleValueFunctionCallNode singleValueFunctionCallNode)
        {
            // Function names are upper-cased, so contains(...) is written as CONTAINS(...).
            var functionName = singleValueFunctionCallNode.Name.ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(functionName))
            {
                return null;
            }

            string stringFunctionPropertyName = null;
            string stringValue = null;

            // Each constant parameter sets the value and each other parameter sets the property
            // name, so with several of either the last one wins. String constants are quoted and
            // escaped; other constants keep their literal text from the URL.
            foreach (var parameter in singleValueFunctionCallNode.Parameters)
            {
                if (parameter is ConstantNode)
                {
                    var constantNode = parameter as ConstantNode;
                    stringValue = constantNode.Value is string text ? "'" + EscapeStringValue(text) + "'" : constantNode.LiteralText;
                }
                else
                {
                    stringFunctionPropertyName = GetPropertyNameFromFunctionQueryNode(parameter);
                }
            }

            return BuildFunctionNodeResult(functionName, stringFunctionPropertyName, stringValue);
        }

        /// <summary>
        /// Needs both a property and a value to write NAME(c['property'], value) with the value
        /// lowered: contains(Name,'Ab') gives CONTAINS(c['$Name_Normalized'], 'ab').
        /// </summary>
        private static string BuildFunctionNodeResult(string stringFunctionName, string propertyName, string propertyValue)
        {
            string result = null;

            if (!string.IsNullOrWhiteSpace(propertyName) && propertyValue != null)
            {
                // For endswith on location, matched case-insensitively against
                // $location_Normalized, a slash goes in before the closing quote, so
                // endswith(location,'plant') is written as ENDSWITH(c['$location_Normalized'],
                // 'plant/').
                if (stringFunctionName.Equals("ENDSWITH") && propertyName.Equals(BuildNormalizedPropertyName("location"), System.StringComparison.InvariantCultureIgnoreCase))
                {
                    propertyValue = propertyValue.Insert(propertyValue.Length - 1, "/");
                    result = $"{stringFunctionName}(c['{EscapeStringValue(propertyName)}'], {propertyValue.ToLowerInvariant()})";
                }
                else
                {
                    result = $"{stringFunctionName}(c['{EscapeStringValue(propertyName)}'], {propertyValue.ToLowerInvariant()})";
                }
            }
            else if (stringFunctionName == "TOLOWER" || stringFunctionName == "TOUPPER")
            {
                // tolower and toupper with only a property give just the normalized field
                // reference, which the enclosing comparison completes; so toupper(Name) eq 'ABC'
                // is also compared with the lowered 'abc'.
                result = $"c['{(propertyName == null ? null : EscapeStringValue(propertyName))}']";
            }

            // Any other call lacking a property or value gives null, which adds no text.
            return result;
        }

        /// <summary>
        /// Finds the property a function parameter refers to. It unwraps one ConvertNode and
        /// follows a nested function call through its first parameter, so
        /// contains(tolower(Name),'x') still resolves to $Name_Normalized; other node kinds give
        /// null.
        /// </summary>
        private static string GetPropertyNameFromFunctionQueryNode(QueryNode node)
        {
            string result = null;
            if (node is ConvertNode)
            {
                var convertNode = node as ConvertNode;
                if (convertNode.Source is SingleValuePropertyAccessNode)
                {
                    result = BuildNormalizedPropertyName((convertNode.Source as SingleValuePropertyAccessNode).Property.Name);
                }
                else if (convertNode.Source is SingleValueOpenPropertyAccessNode)
                {
                    result = BuildNormalizedPropertyName((convertNode.Source as SingleValueOpenPropertyAccessNode).Name);
                }
            }
            else if (node is SingleValuePropertyAccessNode)
            {
                result = BuildNormalizedPropertyName((node as SingleValuePropertyAccessNode).Property.Name);
            }
            else if (node is SingleValueOpenPropertyAccessNode)
            {
                result = BuildNormalizedPropertyName((node as SingleValueOpenPropertyAccessNode).Name);
            }
            else if (node is SingleValueFunctionCallNode)
            {
                result = GetPropertyNameFromFunctionQueryNode((node as SingleValueFunctionCallNode).Parameters.FirstOrDefault());
            }

            return result;
        }

        /// <summary>
        /// Maps a name to its derived field, for example Name to $Name_Normalized; a blank name is
        /// returned as is.
        /// </summary>
        private static string BuildNormalizedPropertyName(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return propertyName;
            }

            // The first $ starts the interpolation; the second is a literal character in the
            // result.
            return $"${propertyName}_Normalized";
        }
        #endregion
    }
}
