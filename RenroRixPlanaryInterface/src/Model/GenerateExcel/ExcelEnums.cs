namespace RenroRix.PlanaryInterface.Model.GenerateExcel
{
    /// <summary>
    /// Implemented in v4.6
    /// Planary only displayed two units, but since only three group of stats exist, it makes sense to use the three groups
    /// </summary>
    public enum ExcelStatsToInclude
    {
        /// <summary>
        /// Names used by inheritdoc on the Show flags of GenerateExcelRequest.
        /// </summary>
        TFA,
        GFA,
        NSA
    }

    /// <summary>
    /// Implemented in v4.6
    /// Planary only displayed two units, but since only three group of stats exist, it makes sense to use the three groups
    /// Land and Site Summaries can have length units, defined by the user preferences. Depending on the units display, there might be 0, 1 or two columns of the same unit
    /// </summary>
    public enum ExcelUnitsToInclude
    {
        /// <summary>
        /// Columns of units that can be shown.
        /// </summary>
        Feet,
        Meters
    }

    /// <summary>
    /// Implemented in v4.6
    /// Adds a suffix to the number of space use tables and the scenario table
    /// </summary>
    public enum ExcelCustomStatType
    {
        /// <summary>
        /// Unset is the default value and differs from None, so an unset suffix can be told apart
        /// from an explicit choice of no suffix.
        /// </summary>
        Unset,
        None,
        Length,
        Area,
        Percentage,
        Dollar,
        Euro
    }
}
