namespace Model
{
    /// <summary>Module numbers (1 diary, 2 plan, 3 events, 4 account, 5 doc); only the account one is named in code.</summary>
    public enum ModelType
    {
        NET_类别_记账 = 4
    }
}
