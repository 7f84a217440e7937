using StringTables;

namespace App
{
    /// <summary>
    /// Fill values of the boards overview: VarNull for an empty result field and VarDeleteFlag for
    /// the record column of a board that has no stored result.
    /// </summary>
    public static class Tools
    {
        public static string VarNull() => StringTable.DefaultValue();

        public static string VarDeleteFlag() => StringTable.NoRecordMark();
    }
}
