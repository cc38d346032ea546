using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ElleLix.Historian.Models;

namespace ElleLix.Historian.ODataV2.V2.Entities
{
    /// <summary>
    /// Helper class to perform base comment operations.
    /// </summary>
    public static class BaseComment
    {
        /// <summary>
        /// Counter used by PageSize so the one-time setup runs only on the first read, even with
        /// concurrent callers.
        /// </summary>
        private static int pageSizeReadCount;
        private static MethodInfo startParameterTimerMethodInfo;
        private static PropertyInfo pageSizePropInfo;

        /// <summary>
        /// Gets the page size for the comments API
        /// </summary>
        internal static int PageSize
        {
            get
            {
                // Only the caller that moves the counter to 1 runs LoadPageSizeProperty; others may
                // read the page size before setup ends and get the default 500.
                if (Interlocked.Increment(ref pageSizeReadCount) == 1)
                {
                    LoadPageSizeProperty();
                }

                return GetPageSize();
            }
        }

        /// <summary>
        /// Processes the fix properties for the comments
        /// </summary>
        /// <param name="commentValuesDict">Dictionary containing the comment values</param>
        /// <param name="isUpdate">Sets the Id if the comment is update</param>
        /// <returns>Comment model</returns>
        public static Models.Comment SetFixedCommentProperties(Dictionary<string, object> commentValuesDict, bool isUpdate)
        {
            Models.Comment model = new Models.Comment();

            // Assumes Text and SharedMode keys exist; a missing key throws KeyNotFoundException,
            // so ValidateFixedCommentProperties must run first.
            model.Text = commentValuesDict["Text"].ToString();

            CommentSharedMode mode;
            // Case-insensitive parse stores the canonical enum name, e.g. "public" becomes
            // "Public"; values that do not parse fall back to Private.
            if (CommentSharedMode.TryParse<CommentSharedMode>(commentValuesDict["SharedMode"].ToString(), true, out mode))
            {
                model.SharedMode = mode.ToString();
            }
            else
            {
                model.SharedMode = CommentSharedMode.Private.ToString();
            }

            if (commentValuesDict.ContainsKey("Location"))
            {
                model.Location = commentValuesDict["Location"].ToString();
            }
            else
            {
                model.Location = string.Empty;
            }

            if (!isUpdate)
            {
                // A new comment gets a fresh GUID, and its created and modified times are the same
                // UTC instant.
                model.Id = Guid.NewGuid().ToString();
                model.DateCreated = DateTimeOffset.UtcNow;
                model.DateModified = model.DateCreated;
                // SharedTime is set to the modification time only for Public comments; any other
                // mode clears it.
                model.SharedTime = model.SharedMode.Equals(CommentSharedMode.Public.ToString(), StringComparison.InvariantCultureIgnoreCase) ? model.DateModified : (DateTimeOffset?)null;
            }
            else
            {
                if (commentValuesDict.ContainsKey("Id"))
                {
                    // Without an Id key the update model keeps a null Id; DateCreated is left at
                    // its default and is not carried over.
                    model.Id = commentValuesDict["Id"].ToString();
                }
                model.DateModified = DateTimeOffset.UtcNow;
                model.SharedTime = model.SharedMode.Equals(CommentSharedMode.Public.ToString(), StringComparison.InvariantCultureIgnoreCase) ? model.DateModified : (DateTimeOffset?)null;
            }

            model.Update = isUpdate;
            return model;
        }

        /// <summary>
        /// Validates the fix properties for the comment
        /// </summary>
        /// <param name="commentValuesDict">Dictionary containing the comment values</param>
        /// <param name="operation">Reference to the operation object</param>
        /// <returns>CommentResponse</returns>
        public static CommentResponse ValidateFixedCommentProperties(Dictionary<string, object> commentValuesDict, ref CommentOperation operation)
        {
            CommentResponse commentResponse = null;
            try
            {
                //SharedMode validation
                commentResponse = CommentHelper.ValidateProperties("SharedMode", commentValuesDict);
                if (commentResponse.OperationStatus != CommentStatus.Success)
                {
                    return commentResponse;
                }
                CommentSharedMode mode;
                // Rejects an unknown shared mode here, so SetFixedCommentProperties never has to
                // fall back to Private for a validated request.
                if (!CommentSharedMode.TryParse<CommentSharedMode>(commentValuesDict["SharedMode"].ToString(), true, out mode) || !Enum.IsDefined(typeof(CommentSharedMode), mode))
                {
                    return CommentHelper.GetFailureResponse(string.Format("SharedMode: '{0}' is not supported", commentValuesDict["SharedMode"].ToString()), System.Net.HttpStatusCode.BadRequest);
                }

                //Text validation
                commentResponse = CommentHelper.ValidateProperties("Text", commentValuesDict, true);
                if (commentResponse.OperationStatus != CommentStatus.Success)
                {
                    return commentResponse;
                }
                // Text may be at most 1024 characters; 1025 is rejected with 400.
                if (commentValuesDict["Text"].ToString().Length > 1024)
                {
                    commentResponse = CommentHelper.GetFailureResponse(string.Format("Property: '{0}' exceeded maximum supported length: {1}", "Text", 1024), System.Net.HttpStatusCode.BadRequest);
                    return commentResponse;
                }

                //Update operation
                if (commentValuesDict.ContainsKey("Id"))
                {
                    // Any Id key turns the operation into an update through the ref parameter,
                    // even when the Id value then fails validation.
                    operation = CommentOperation.Update;
                    //Id vallue validation
                    if (String.IsNullOrEmpty(commentValuesDict["Id"]?.ToString()))
                    {
                        commentResponse = CommentHelper.GetFailureResponse(string.Format("Property: '{0}' doesn't has valid Id", "Id"), System.Net.HttpStatusCode.BadRequest);
                        return commentResponse;
                    }
                }
            }
            catch (ArgumentException exception)
            {
                // Argument errors thrown by the property checks become 400 responses carrying the
                // exception message.
                commentResponse = CommentHelper.GetFailureResponse(exception.Message, System.Net.HttpStatusCode.BadRequest);
                return commentResponse;
            }
            // When every check passes this is the response from the Text property check.
            return commentResponse;
        }

        /// <summary>
        /// Validates the query for the comments endpoint
        /// </summary>
        /// <param name="query">Comment query parameter provided from client</param>
        /// <returns>CommentResponse</returns>
        public static CommentResponse ValidateQuery(CommentQueryParameter query)
        {
            if (query.Top < 0)
            {
                return CommentHelper.GetFailureResponse("Limit must have a non-negative value: Parameter 'Top'", System.Net.HttpStatusCode.BadRequest);
            }

            // Top of 0 means "not given" and takes the page size; larger values are capped, e.g.
            // 800 becomes 500 with the default size.
            if (query.Top == 0)
            {
                query.Top = PageSize;
            }

            query.Top = query.Top > PageSize ? PageSize : query.Top;

            if (String.IsNullOrEmpty(query.SharedMode))
            {
                // An empty shared mode defaults to Private; other values are normalized to the
                // enum name or rejected.
                query.SharedMode = CommentSharedMode.Private.ToString();
            }
            else
            {
                CommentSharedMode mode;
                if (!CommentSharedMode.TryParse<CommentSharedMode>(query.SharedMode, true, out mode) || !Enum.IsDefined(typeof(CommentSharedMode), mode))
                {
                    return CommentHelper.GetFailureResponse("Shared mode: '" + query.SharedMode + "' is not supported", System.Net.HttpStatusCode.BadRequest);
                }
                query.SharedMode = mode.ToString();
            }

            return CommentHelper.SuccessResponse;
        }

        // tries to look up the Az setting for the comments page size
        // fails if Az config is not available (i.e. this is an OP environment)
        private static void LoadPageSizeProperty()
        {
            Assembly assembly;
            try
            {
                // A load failure is logged and treated as an on-premise setup, leaving
                // pageSizePropInfo null so GetPageSize returns 500.
                assembly = Assembly.Load("Historian.Azure");
            }
            catch (Exception exception)
            {
                Tracing.ElleLixEventSource.Log.Trace(
                    $"Ignoring assembly load error. Assuming on-premise environment\r\n{exception}");
                return;
            }

            // Once the assembly loads, a missing type makes GetType return null and GetProperty
            // throw, and that error is not caught here.
            pageSizePropInfo = assembly.GetType("ElleLix.Historian.Azure.Management.SystemParameterManager")
                .GetProperty("CommentsPageSize");
        }

        // tries to retrieve the current Az setting value for the parameter
        // defaults to 500 in case Az config is not available (i.e. if this is an OP environment)
        private static int GetPageSize()
        {
            if (pageSizePropInfo == null)
                // Defaults to 500
                return 500;
            // Reads a static property on every call, so changes to the setting apply without
            // restart; the value must be boxable to int.
            return (int) pageSizePropInfo.GetValue(null, null);
        }
    }
}
