namespace ElleLix.Historian.Models
{
    /// <summary>
    /// Outcome of a comment operation.
    /// </summary>
    public enum CommentStatus
    {
        Success,
        PartialSuccess,
        Failure
    }

    /// <summary>
    /// Who can see a comment.
    /// </summary>
    public enum CommentSharedMode
    {
        Private,
        Public,
        Local
    }

    /// <summary>
    /// Kinds of comment; a name is parsed ignoring case.
    /// </summary>
    public enum CommentType
    {
        ProcessValue,
        Series
    }

    /// <summary>
    /// What a write does; an update is an upsert of a stored comment.
    /// </summary>
    public enum CommentOperation
    {
        Create,
        Update,
        Upsert = Update
    }
}
