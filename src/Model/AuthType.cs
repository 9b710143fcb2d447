namespace Model
{
    /// <summary>Sharing of a record (AUTHTYPE).</summary>
    public enum AuthType
    {
        Self = 1,
        Publication = 2,
        Spec = 3,
        Partial = 4
    }
}
