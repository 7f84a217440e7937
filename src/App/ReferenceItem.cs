/*
 * Plain record of a label, an ordinal and a detail, with no behavior.
 */
using StringTables;

namespace App
{
    /// <summary>打卡記錄</summary>
    public class ReferenceItem
    {
        public string Label = StringTable.R();
        public int Ordinal;
        public string Detail = StringTable.R();
    }
}
