// Stand-in for the maker's Fdb data library (not published): dictionary cache flag.
namespace Fdb.Sqlite
{
    /// <summary>Flag set after a category change; the lookup is the database function fetchdic, so nothing reads it.</summary>
    public class fetchdic
    {
        public static bool _IsLoad;
    }
}
