namespace GameStruct
{
    /// <summary>
    /// What AutomationGradeEditRules changed to keep the sale and synthesis grade windows apart
    /// (AutomationPopup shows a notice for each).
    /// </summary>
    public enum AutomationGradeAdjustment
    {
        None = 0,
        /// <summary>The sale maximum was lowered below the synthesis window.</summary>
        SellMax,
        /// <summary>The synthesis minimum was raised above the sale window.</summary>
        SynthMin,
        /// <summary>No sale grade was left, so selling was switched off.</summary>
        SellDisabled,
        /// <summary>No synthesis grade was left, so synthesis was switched off.</summary>
        SynthDisabled,
    }
}
