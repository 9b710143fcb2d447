namespace Model
{
    /// <summary>The current user's access to a record (0 = owner).</summary>
    public enum OpType
    {
        None = -1,
        R = 1,
        W = 2
    }
}
