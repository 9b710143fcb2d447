namespace Model
{
    /// <summary>Kind of a tree node (MyTreeNode.TYPE).</summary>
    public enum MyTreeNodeType
    {
        DIC = 0,
        DOC = 1
    }
}
