namespace Model
{
    /// <summary>Access a view asks for.</summary>
    public enum ViewType
    {
        Readable = 1,
        Writeable = 2
    }
}
