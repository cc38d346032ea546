/*
 * Turns an OData filter expression tree, or a posted list of property/value groups, into a text
 * where clause over a document alias t with bracketed property names, and stores it on the
 * request. On the filter path, InternalBuildWhereClause recurses over the tree and dispatches on
 * the left operand, BuildWhereClauseByRightNode handles the right operand, and AppendWhereClause
 * joins each fragment onto request.WhereClause. That property is the state shared by the whole
 * recursion, so the order of the calls sets the order of the text. String comparisons target a
 * "$name_Normalized" property with lower-cased values. Fqn equalities go into a name list on the
 * request instead of the clause.
 */
using ElleLix.Historian.Models;
using ElleLix.Historian.OData;
using ElleLix.Historian.ODataV2.V2.Entities;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace ElleLix.Historian.ODataV2.Helpers
{
    /// <summary>
    /// Class TagQueryBuilder.
    /// </summary>
    public static class TagQueryBuilder
    {
        /// <summary>
        /// Builds the where clause.
        /// </summary>
        /// <param name="filterQueryOption">The filter query option.</param>
        /// <param name="tagRepositoryRequest">The tag repository request.</param>
        public static void BuildWhereClause(FilterQueryOption filterQueryOption, BaseQueryParameter2 tagRepositoryRequest)
        {
            // A null filter leaves the request untouched, so WhereClause keeps whatever value it
            // already had.
            if (filterQueryOption == null)
            {
                return;
            }

            // The recursion starts with no joining operator, so the first fragment it produces is
            // appended bare, with no leading and/or.
            var query = filterQueryOption.FilterClause.Expression;
            InternalBuildWhereClause(query, tagRepositoryRequest);
        }

        /// <summary>
        /// Builds the where clause.
        /// </summary>
        /// <param name="metaDataQueryParameter">The meta data query parameter.</param>
        /// <param name="tagRepositoryRequest">The tag repository request.</param>
        public static void BuildWhereClause(TagPostParameter metaDataQueryParameter, BaseQueryParameter2 tagRepositoryRequest)
        {
            // With no filter parameters the request is left as it is: neither WhereClause nor Top
            // is set.
            if (metaDataQueryParameter.Query.FilterParameters == null || !metaDataQueryParameter.Query.FilterParameters.Any())
            {
                return;
            }


            // Each filter parameter becomes one parenthesized group of and-joined equalities, and
            // groups are joined with or. For example, {a:"X"} and {b:5} give roughly
            // (t['$a_Normalized'] = 'x') or (t['b'] = 5), shown before EscapeSearchValue is
            // applied.
            string whereClause = string.Empty;

            // Counts only groups that produced text, so " or " goes only between non-empty groups.
            int filterParameterIndex = 0;
            foreach (var filterParameter in metaDataQueryParameter.Query.FilterParameters)
            {

                if (filterParameter.Properties != null && filterParameter.Properties.Any())
                {
                    string whereClauseForProperty = string.Empty;
                    // Counts emitted conditions; the first one opens the group with "(" instead of
                    // a leading " and ".
                    int propertyIndex = 0;
                    foreach (var keyValuePair in filterParameter.Properties)
                    {
                        // Blank keys are skipped without advancing propertyIndex, so a group whose
                        // keys are all blank emits neither "(" nor ")".
                        if (string.IsNullOrWhiteSpace(keyValuePair.Key))
                        {
                            continue;
                        }
                        if (propertyIndex > 0)
                        {
                            whereClauseForProperty = whereClauseForProperty + " and ";
                        }
                        else
                        {
                            whereClauseForProperty = whereClauseForProperty + "(";
                        }
                        // String values are matched against the normalized property name, with the
                        // value lower-cased, trimmed and quoted, e.g. " Pump " becomes 'pump'.
                        if (keyValuePair.Value is string)
                        {
                            whereClauseForProperty = whereClauseForProperty + "t['" + BuildNormalizedPropertyName(keyValuePair.Key.Trim()).EscapeSearchValue() + "'] = '" + keyValuePair.Value.ToString().ToLower().Trim().EscapeSearchValue() + "'";
                        }
                        else
                        {
                            // Non-string values use the raw trimmed key and are formatted unquoted
                            // with the invariant culture, e.g. key Count with value 3 gives
                            // t['Count'] = 3. A null value is written as the word null.
                            whereClauseForProperty += string.Format(CultureInfo.InvariantCulture, "t['{0}'] = {1}", keyValuePair.Key.Trim().EscapeSearchValue(), keyValuePair.Value ?? "null");
                        }
                        propertyIndex++;
                    }
                    // Non-empty only if at least one key passed, so the closing parenthesis always
                    // balances the "(" opened for the first condition.
                    if (!string.IsNullOrWhiteSpace(whereClauseForProperty))
                    {
                        whereClauseForProperty += ")";
                        if (filterParameterIndex > 0)
                        {
                            whereClause = whereClause + " or ";
                        }
                        whereClause = whereClause + whereClauseForProperty;
                        filterParameterIndex++;
                    }
                    // Runs on every outer iteration, so after the last group the request holds the
                    // full or-joined clause. This assignment replaces any earlier WhereClause
                    // rather than appending, and Top is fixed at 500 whenever a clause exists.
                    if (!string.IsNullOrWhiteSpace(whereClause))
                    {
                        tagRepositoryRequest.WhereClause = whereClause;
                        tagRepositoryRequest.Top = 500;
                    }
                }
            }
        }

        /// <summary>
        /// Internal Recursive call to build where clause.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="tagRepositoryRequest">The tag repository request.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        private static void InternalBuildWhereClause(SingleValueNode node, BaseQueryParameter2 tagRepositoryRequest, string operatorKind = null)
        {
            // Stays null except on the function-on-the-left path, where it holds the left-hand
            // text that the right-side builder then extends.
            string result = null;

            // A bare function call at this level, such as contains(Name,'x'), is already a
            // complete condition and is appended as is.
            var singleValueFunctionCallNodeInput = node as SingleValueFunctionCallNode;
            if (singleValueFunctionCallNodeInput != null)
            {
                result = BuildFromFunctionNode(node as SingleValueFunctionCallNode);
                AppendWhereClause(tagRepositoryRequest, operatorKind, result);
                return;
            }
            var inputNode = node as BinaryOperatorNode;
            bool isLeftFunctionNode = false;
            if (inputNode == null)
            {
                // A node the store cannot read adds nothing, and the clause built so far stays.
                tagRepositoryRequest.WhereClause += result;
                return;
            }
            // The left operand picks the path. Property comparisons are finished by
            // BuildFromPropertyNode and return early. Function and nested-operator left sides fall
            // through to the right-side handling below.
            SingleValueNode left = inputNode.Left;
            SingleValueNode right = inputNode.Right;
            // Trace for tolower(Name) eq 'abc': the left side yields t['$Name_Normalized'], and
            // the right constant adds " = 'abc'". That gives t['$Name_Normalized'] = 'abc'.
            if (left is SingleValueFunctionCallNode)
            {
                result = result + BuildFromFunctionNode(left as SingleValueFunctionCallNode);
                isLeftFunctionNode = true;
            }
            else if (left is SingleValuePropertyAccessNode)
            {
                // A property compared with a constant yields a parenthesized clause. Fqn equality
                // yields null, so AppendWhereClause adds neither text nor operator.
                string clause = (BuildFromPropertyNode(left as SingleValuePropertyAccessNode, right, inputNode.OperatorKind, tagRepositoryRequest));
                AppendWhereClause(tagRepositoryRequest, operatorKind, clause);
                return;
            }
            else if (left is SingleValueOpenPropertyAccessNode)
            {
                string clause = (BuildFromPropertyNode(left as SingleValueOpenPropertyAccessNode, right, inputNode.OperatorKind, tagRepositoryRequest));
                AppendWhereClause(tagRepositoryRequest, operatorKind, clause);
                return;
            }
            else if (left is ConvertNode)
            {
                // The parser wraps an operand in a ConvertNode when it promotes its type.
                // Unwrapping it reaches the same property builders used for an unwrapped property.
                var converterNode = ((ConvertNode)left);
                var sourceNode = converterNode.Source;
                if (sourceNode is SingleValuePropertyAccessNode)
                {
                    string clause = (BuildFromPropertyNode(sourceNode as SingleValuePropertyAccessNode, right, inputNode.OperatorKind, tagRepositoryRequest));
                    AppendWhereClause(tagRepositoryRequest, operatorKind, clause);
                    return;
                }
                else if (sourceNode is SingleValueOpenPropertyAccessNode)
                {
                    string clause = (BuildFromPropertyNode(sourceNode as SingleValueOpenPropertyAccessNode, right, inputNode.OperatorKind, tagRepositoryRequest));
                    AppendWhereClause(tagRepositoryRequest, operatorKind, clause);
                    return;
                }
                else
                {
                    // Any other source is treated as its own expression under the caller's joining
                    // operator. Control then continues to the right-side handling.
                    InternalBuildWhereClause(sourceNode, tagRepositoryRequest, operatorKind);
                }
            }
            else if (left is BinaryOperatorNode)
            {
                // The nested left expression is written first, under the caller's operator, so its
                // text comes before the right side's in WhereClause. Example: Name eq 'a' and Unit
                // eq 'b' writes (t['$Name_Normalized'] = 'a') here, and the right side then
                // appends And (t['$Unit_Normalized'] = 'b').
                InternalBuildGroupClause(left, tagRepositoryRequest, operatorKind, inputNode.OperatorKind);
            }
            // The right side either extends result (function or constant operand) or writes itself
            // into WhereClause (nested operator) and leaves result as it was.
            result = BuildWhereClauseByRightNode(tagRepositoryRequest, result, inputNode, right);

            // Appends under the caller's operator. After a nested-operator right side, result is
            // still null here, so nothing more is added.
            AppendWhereClause(tagRepositoryRequest, operatorKind, result);
        }

        /// <summary>
        /// Returns the extended text for function and constant right operands. For nested
        /// operators, and for ConvertNodes without a property source, it writes to WhereClause
        /// itself and returns result unchanged.
        /// </summary>
        private static string BuildWhereClauseByRightNode(BaseQueryParameter2 tagRepositoryRequest, string result, BinaryOperatorNode inputNode, SingleValueNode right)
        {
            if (right is SingleValueFunctionCallNode)
            {
                // Operators with no symbol, such as And or Or, fall back to their enum name, so
                // two function calls are joined by the word itself.
                var comparisonStr = GetOperatorStringFromOperatorKind(inputNode.OperatorKind);
                result = result + " " + (comparisonStr.Length > 0 ? comparisonStr : inputNode.OperatorKind.ToString()) + " ";
                result = result + BuildFromFunctionNode(right as SingleValueFunctionCallNode);
            }
            else if (right is BinaryOperatorNode)
            {
                // A nested right expression is joined by this node's operator enum name, "And" or
                // "Or", which is the join word that appears in the output.
                InternalBuildGroupClause(right, tagRepositoryRequest, inputNode.OperatorKind.ToString(), inputNode.OperatorKind);
            }
            else if (right is ConvertNode)
            {
                var converterNode = ((ConvertNode)right);
                var sourceNode = converterNode.Source;
                if (sourceNode is SingleValuePropertyAccessNode)
                {
                    result = result + " " + inputNode.OperatorKind;
                    result = BuildFromPropertyNode(sourceNode as SingleValuePropertyAccessNode, right, inputNode.OperatorKind, tagRepositoryRequest);
                }
                else if (sourceNode is SingleValueOpenPropertyAccessNode)
                {
                    result = result + " " + inputNode.OperatorKind;
                    result = BuildFromPropertyNode(sourceNode as SingleValueOpenPropertyAccessNode, right, inputNode.OperatorKind, tagRepositoryRequest);
                }
                else
                {
                    // A convert over anything but a property is built as its own expression,
                    // joined by this node's operator name.
                    InternalBuildWhereClause(sourceNode, tagRepositoryRequest, inputNode.OperatorKind.ToString());
                }
            }
            else if (right is ConstantNode)
            {
                // Values are lower-cased invariantly, e.g. 'ABC' becomes 'abc'. Booleans stay
                // unquoted as true or false. A null constant becomes the quoted text 'null', since
                // only bools skip the quotes.
                var rightValue = ((ConstantNode)right).Value?.ToString().ToLowerInvariant() ?? "null";
                var operatorStr = GetOperatorStringFromOperatorKind(inputNode.OperatorKind);
                result = result + " " + operatorStr + " " + (((ConstantNode)right).Value is bool ? rightValue : "'" + rightValue.EscapeSearchValue() + "'");

            }

            return result;
        }

        /// <summary>
        /// Builds an and/or subexpression; an or under an and goes in parentheses, as And binds first.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="tagRepositoryRequest">The tag repository request.</param>
        /// <param name="operatorKind">Kind of the operator that joins it to the clause.</param>
        /// <param name="parentOperatorKind">Kind of the operator of its parent node.</param>
        private static void InternalBuildGroupClause(SingleValueNode node, BaseQueryParameter2 tagRepositoryRequest, string operatorKind, BinaryOperatorKind parentOperatorKind)
        {
            // Only an Or under an And needs parentheses; any other nesting is appended in place.
            // Trace: Name eq 'a' and (Unit eq 'b' or Unit eq 'c') gives (A) And ((B) Or (C)),
            // where each letter is a parenthesized comparison.
            if (parentOperatorKind != BinaryOperatorKind.And || ((BinaryOperatorNode)node).OperatorKind != BinaryOperatorKind.Or)
            {
                InternalBuildWhereClause(node, tagRepositoryRequest, operatorKind);
                return;
            }

            // The outer clause is set aside so the group builds from an empty clause, which lets
            // its first fragment be appended with no leading operator. Restoring it afterwards
            // keeps the outer text in front of the group.
            var outerClause = tagRepositoryRequest.WhereClause;
            tagRepositoryRequest.WhereClause = null;
            InternalBuildWhereClause(node, tagRepositoryRequest);
            var groupClause = tagRepositoryRequest.WhereClause;
            tagRepositoryRequest.WhereClause = outerClause;
            // An empty group is passed through unwrapped, so no "()" is emitted and
            // AppendWhereClause adds no operator.
            AppendWhereClause(tagRepositoryRequest, operatorKind, string.IsNullOrWhiteSpace(groupClause) ? groupClause : "(" + groupClause + ")");
        }

        private static void AppendWhereClause(BaseQueryParameter2 tagRepositoryRequest, string operatorKind, string result)
        {
            // The operator is inserted only when the operator, the fragment and the existing
            // clause are all non-blank. Otherwise the fragment is concatenated plainly, so the
            // first fragment gets no leading operator. A null fragment leaves the text as it was,
            // though a null clause plus a null fragment becomes an empty string.
            if (!string.IsNullOrWhiteSpace(operatorKind) && !string.IsNullOrWhiteSpace(result) && !string.IsNullOrWhiteSpace(tagRepositoryRequest.WhereClause))
            {
                tagRepositoryRequest.WhereClause += " " + operatorKind + " " + result;
            }
            else
            {
                tagRepositoryRequest.WhereClause = tagRepositoryRequest.WhereClause + result;
            }
        }

        /// <summary>
        /// Builds the query.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string BuildFromPropertyNode(SingleValuePropertyAccessNode left, SingleValueNode right, BinaryOperatorKind operatorKind, BaseQueryParameter2 request)
        {
            // Only a constant, or a constant wrapped in a ConvertNode, can be compared. Any other
            // right side gives an empty string, which AppendWhereClause treats as nothing to add.
            string result = string.Empty;
            if (right is ConstantNode)
            {
                result = BuildSingleClause(left, right as ConstantNode, operatorKind, request);
            }
            else if (right is ConvertNode && ((ConvertNode)right).Source is ConstantNode)
            {
                result = BuildSingleClause(left, ((ConvertNode)right).Source as ConstantNode, operatorKind, request);
            }

            return result;
        }

        /// <summary>
        /// Builds the where clause from property node for open type.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string BuildFromPropertyNode(SingleValueOpenPropertyAccessNode left, SingleValueNode right, BinaryOperatorKind operatorKind, BaseQueryParameter2 request)
        {
            // Mirrors the declared-property overload. An open property carries its name on the
            // node itself rather than on an Edm property.
            string result = string.Empty;
            if (right is ConstantNode)
            {
                result = BuildSingleClause(left, right as ConstantNode, operatorKind, request);
            }
            else if (right is ConvertNode && ((ConvertNode)right).Source is ConstantNode)
            {
                result = BuildSingleClause(left, ((ConvertNode)right).Source as ConstantNode, operatorKind, request);
            }

            return result;
        }

        /// <summary>
        /// Builds the single clause.
        /// </summary>
        /// <param name="propertyNode">The property node.</param>
        /// <param name="valueNode">The value node.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string BuildSingleClause(SingleValuePropertyAccessNode propertyNode, ConstantNode valueNode, BinaryOperatorKind operatorKind, BaseQueryParameter2 request)
        {
            // Takes the name from the declared Edm property, so it matches the model's spelling,
            // not the casing in the URL.
            return InternalBuildSingleClause(propertyNode.Property.Name, valueNode, operatorKind, request);
        }

        /// <summary>
        /// Builds the single clause for open type.
        /// </summary>
        /// <param name="propertyNode">The property node.</param>
        /// <param name="valueNode">The value node.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string BuildSingleClause(SingleValueOpenPropertyAccessNode propertyNode,
            ConstantNode valueNode,
            BinaryOperatorKind operatorKind, BaseQueryParameter2 request)
        {
            return InternalBuildSingleClause(propertyNode.Name, valueNode, operatorKind, request);
        }

        /// <summary>
        /// Internals the build single clause.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="valueNode">The value node.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string InternalBuildSingleClause(string propertyName, ConstantNode valueNode, BinaryOperatorKind operatorKind, BaseQueryParameter2 request)
        {
            // The request type decides which list collects Fqn equalities. Any other request type
            // gets null here, so the comparison adds no text to the clause.
            if (request is TagRepositoryRequest)
            {
                return InternalBuildSingleClause(propertyName, valueNode, operatorKind, request as TagRepositoryRequest);
            }
            else if (request is HistorianQueryParameter || request is SummaryQueryParameter)
            {
                // The request is passed on as dynamic, so FullyQualifiedTagNames is bound at run
                // time on whichever of the two types it is.
                return InternalBuildTagFilterClause(propertyName, valueNode, operatorKind, request);
            }

            return null;
        }

        /// <summary>
        /// Internals the build single clause.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="valueNode">The value node.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string InternalBuildSingleClause(string propertyName, ConstantNode valueNode, BinaryOperatorKind operatorKind, TagRepositoryRequest request)
        {
            // Fqn eq 'x' adds x to FullyQualifiedNames instead of the clause, and repeated terms
            // accumulate, e.g. Fqn eq 'a' or Fqn eq 'b' gives a then b. Other operators on Fqn,
            // such as ne, fall through to an ordinary clause.
            if (propertyName.Equals("Fqn", StringComparison.InvariantCultureIgnoreCase) && operatorKind == BinaryOperatorKind.Equal)
            {
                if (request.FullyQualifiedNames == null)
                {
                    request.FullyQualifiedNames = new List<string>();
                }
                // Concat is deferred, so the property ends up holding a chain of sequences over
                // the seeded empty list rather than a materialized list. A null value is added as
                // the text "null".
                request.FullyQualifiedNames = request.FullyQualifiedNames.Concat(new[] { valueNode.Value?.ToString() ?? "null" });

                return null;
            }
            return InternalBuildSingleClause(propertyName, valueNode, operatorKind);
        }

        /// <summary>
        /// Internals the build tag filter clause.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="valueNode">The value node.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <param name="request">The request.</param>
        /// <returns>System.String.</returns>
        private static string InternalBuildTagFilterClause(string propertyName, ConstantNode valueNode, BinaryOperatorKind operatorKind, dynamic request)
        {
            // Same rule as the TagRepositoryRequest path, applied to the historian and summary
            // parameters through dynamic binding.
            if (propertyName.Equals("Fqn", StringComparison.InvariantCultureIgnoreCase) && operatorKind == BinaryOperatorKind.Equal)
            {
                if (request.FullyQualifiedTagNames == null)
                {
                    request.FullyQualifiedTagNames = new List<string>();
                }
                request.FullyQualifiedTagNames = Enumerable.Concat(request.FullyQualifiedTagNames, new string[] { valueNode.Value?.ToString() ?? "null" });

                return null;
            }
            return InternalBuildSingleClause(propertyName, valueNode, operatorKind);
        }

        /// <summary>
        /// Internals the build single clause.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="valueNode">The value node.</param>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string InternalBuildSingleClause(string propertyName, ConstantNode valueNode, BinaryOperatorKind operatorKind)
        {
            // Kinds without a symbol give an empty string, which is inserted as is between the
            // property and the value.
            string operatorStr = GetOperatorStringFromOperatorKind(operatorKind);

            // Formattable values use the invariant culture, so 1.5 stays "1.5" under cultures with
            // a decimal comma. Non-formattable values use ToString, and null becomes "null".
            string propertyValue = (valueNode.Value as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? valueNode.Value?.ToString() ?? "null";
            // A null with eq or ne becomes IS NULL or IS NOT NULL. A null with any other operator
            // falls through and is compared as the text null.
            if (valueNode.Value == null)
            {
                if (operatorKind == BinaryOperatorKind.Equal)
                {
                    return "(" + "t['" + propertyName + "'] IS NULL)";
                }
                else if (operatorKind == BinaryOperatorKind.NotEqual)
                {
                    return "(" + "t['" + propertyName + "'] IS NOT NULL)";
                }
            }
            // Location values get a trailing slash, e.g. plant/area becomes plant/area/. The
            // endswith path on location adds the same slash.
            if (propertyName.Equals("location", StringComparison.InvariantCultureIgnoreCase))
            {
                propertyValue += "/";
            }
            // Strings target the normalized property with a lower-cased value. The three named
            // properties are compared by raw name with their original case.
            if (EdmTypeSemantics.IsString(valueNode.TypeReference))
            {
                if (!propertyName.Equals("InterpolationType", StringComparison.InvariantCultureIgnoreCase) &&
                    !propertyName.Equals("MessageOff", StringComparison.InvariantCultureIgnoreCase) &&
                    !propertyName.Equals("MessageOn", StringComparison.InvariantCultureIgnoreCase))
                {
                    return "(" + "t['" + BuildNormalizedPropertyName(propertyName) + "'] " + operatorStr + " '" + propertyValue.ToLower().EscapeSearchValue() + "')";
                }
                return "(" + "t['" + propertyName + "'] " + operatorStr + " '" + propertyValue.EscapeSearchValue() + "')";
            }
            else if (EdmTypeSemantics.IsBoolean(valueNode.TypeReference))
            {
                // Booleans are unquoted and lower-case, e.g. True becomes true.
                return "(" + "t['" + propertyName + "'] " + operatorStr + " " + propertyValue.ToLowerInvariant() + ")";
            }
            else if (EdmTypeSemantics.IsGuid(valueNode.TypeReference))
            {
                // Guids are quoted and left as formatted, with no lower-casing or escaping.
                return "(" + "t['" + propertyName + "'] " + operatorStr + " '" + propertyValue + "')";
            }
            else
            {
                // Numbers and other types are written unquoted in invariant form, e.g. Value gt 10
                // gives (t['Value'] > 10).
                return "(" + "t['" + propertyName + "'] " + operatorStr + " " + propertyValue + ")";
            }
        }

        /// <summary>
        /// Gets the operator string from operator kind.
        /// </summary>
        /// <param name="operatorKind">Kind of the operator.</param>
        /// <returns>System.String.</returns>
        private static string GetOperatorStringFromOperatorKind(BinaryOperatorKind operatorKind)
        {
            // Unlisted kinds such as And, Or and arithmetic return an empty string.
            // BuildWhereClauseByRightNode falls back to the enum name for function operands, while
            // the constant paths insert the empty string as is.
            string operatorStr = string.Empty;
            switch (operatorKind)
            {
                case BinaryOperatorKind.Equal:
                    operatorStr = "=";
                    break;
                case BinaryOperatorKind.NotEqual:
                    operatorStr = "!=";
                    break;
                case BinaryOperatorKind.GreaterThan:
                    operatorStr = ">";
                    break;
                case BinaryOperatorKind.GreaterThanOrEqual:
                    operatorStr = ">=";
                    break;
                case BinaryOperatorKind.LessThan:
                    operatorStr = "<";
                    break;
                case BinaryOperatorKind.LessThanOrEqual:
                    operatorStr = "<=";
                    break;
            }

            return operatorStr;
        }

        /// <summary>
        /// Builds from function node.
        /// </summary>
        /// <param name="singleValueFunctionCallNode">The single value function call node.</param>
        /// <returns>System.String.</returns>
        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase", Justification = "Values are normalized to lower case and stored in document database")]
        private static string BuildFromFunctionNode(SingleValueFunctionCallNode singleValueFunctionCallNode)
        {
            // The upper-cased name is what gets written into the clause, e.g. contains becomes
            // CONTAINS.
            var stringFunctionName = singleValueFunctionCallNode.Name.ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(stringFunctionName))
            {
                return null;
            }

            string propertyName = null;
            string propertyValue = null;
            // A constant parameter supplies the value and any other parameter supplies the
            // property name. A later parameter of the same kind overwrites an earlier one.
            foreach (QueryNode node in singleValueFunctionCallNode.Parameters)
            {
                if (node is ConstantNode)
                {
                    var constantNode = (ConstantNode)node;
                    // String constants are escaped and quoted. Other constants keep their literal
                    // text as written in the query, e.g. 5 or true.
                    propertyValue = constantNode.Value is string
                        ? "'" + ((string)constantNode.Value).EscapeSearchValue() + "'"
                        : constantNode.LiteralText;
                }
                else
                {
                    propertyName = GetPropertyNameFromFunctionQueryNode(node);
                }
            }

            return BuildFunctionNodeResult(stringFunctionName, propertyName, propertyValue);
        }

        /// <summary>
        /// Builds the function node result.
        /// </summary>
        /// <param name="stringFunctionName">Name of the string function.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyValue">The property value.</param>
        /// <returns>System.String.</returns>
        private static string BuildFunctionNodeResult(string stringFunctionName, string propertyName, string propertyValue)
        {
            string result = null;
            // Both a name and a value are needed, e.g. contains(Name,'Ab') gives
            // CONTAINS(t['$Name_Normalized'], 'ab'). Lower-casing applies to the whole value text,
            // quotes included.
            if (!string.IsNullOrWhiteSpace(propertyName) && propertyValue != null)
            {
                // For endswith on location, a slash goes just before the closing quote: 'Area'
                // becomes 'Area/', then 'area/'. This matches the trailing slash added to location
                // comparisons. The name test passes because the normalized names compare without
                // regard to case.
                if (stringFunctionName.Equals("ENDSWITH") &&
                 propertyName.Equals(BuildNormalizedPropertyName("location"), StringComparison.InvariantCultureIgnoreCase))
                {
                    propertyValue = propertyValue.Insert(propertyValue.Length - 1, "/");
                    result = stringFunctionName + "(t['" + propertyName + "'], " + propertyValue.ToLowerInvariant() + ")";
                }
                else
                {
                    result = stringFunctionName + "(t['" + propertyName + "'], " + propertyValue.ToLowerInvariant() + ")";
                }
            }
            else if (stringFunctionName == "TOLOWER" || stringFunctionName == "TOUPPER")
            {
                result = "t['" + propertyName + "']";
            }

            return result;
        }

        /// <summary>
        /// Gets the name of the property name from function query node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>System.String.</returns>
        private static string GetPropertyNameFromFunctionQueryNode(QueryNode node)
        {
            string propertyName = null;
            // Property names found inside function calls are always normalized. In a nested call
            // such as contains(tolower(Name),'x'), the property is reached through the inner
            // call's first parameter.
            if (node is ConvertNode)
            {
                var convertNode = node as ConvertNode;
                if (convertNode.Source is SingleValuePropertyAccessNode)
                {
                    propertyName = BuildNormalizedPropertyName(((SingleValuePropertyAccessNode)convertNode.Source).Property.Name);
                }
                else if (convertNode.Source is SingleValueOpenPropertyAccessNode)
                {
                    propertyName = BuildNormalizedPropertyName(((SingleValueOpenPropertyAccessNode)convertNode.Source).Name);
                }
            }
            else if (node is SingleValuePropertyAccessNode)
            {
                propertyName = BuildNormalizedPropertyName(((SingleValuePropertyAccessNode)node).Property.Name);
            }
            else if (node is SingleValueOpenPropertyAccessNode)
            {
                propertyName = BuildNormalizedPropertyName(((SingleValueOpenPropertyAccessNode)node).Name);
            }
            else if (node is SingleValueFunctionCallNode)
            {
                propertyName = GetPropertyNameFromFunctionQueryNode(((SingleValueFunctionCallNode)node).Parameters.FirstOrDefault());
            }
            return propertyName;
        }

        /// <summary>
        /// Builds the normalized name of the property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>System.String.</returns>
        private static string BuildNormalizedPropertyName(string propertyName)
        {
            // Blank names are returned unchanged, so no bare "$_Normalized" is produced. For
            // example, Name becomes $Name_Normalized.
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return propertyName;
            }
            return string.Format("{0}{1}{2}", "$", propertyName, "_Normalized");
        }
    }
}
