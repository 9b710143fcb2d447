/*
 * Maps one dictionary type, found by its code and flagged as custom or not.
 */
namespace Model
{
    /// <summary>Dictionary type (table dictype).</summary>
    public class Dictype
    {
        public int ID { get; set; }
        public int? ISCUSTOM { get; set; }
        public string DICTYPE_CODE { get; set; }
        public string DICGUID { get; set; }
    }
}
