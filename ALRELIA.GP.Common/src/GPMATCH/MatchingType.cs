namespace ALRELIA.GP.GPMATCH
{
    /// <summary>The kinds of match threshold of a shape category (DataManager.get_Thresholds).</summary>
    public enum MatchingType
    {
        /// <summary>
        /// The values are 0 to 3 in declaration order. Reordering these names changes their integer
        /// values.
        /// </summary>
        One2One,
        One2ALL,
        IncOne2One,
        IncOne2ALL
    }
}
