namespace TordeTec
{
    /// <summary>
    /// Number formatting for the UI. Damage strings are compact (UIUtil.ToUnitString: Korean
    /// groups by 10^4, other languages K/M/B/T); money strings show every digit with thousands
    /// separators (UIUtil.ToCommaString).
    /// </summary>
    public static class ExtentionMethods
    {
        public static string ToDamageString(this double value)
        {
            return UIUtil.ToUnitString(value);
        }

        public static string ToDamageString(this long value)
        {
            return UIUtil.ToUnitString(value);
        }

        public static string ToDamageString(this int value)
        {
            return UIUtil.ToUnitString(value);
        }

        public static string ToMoneyString(this double value)
        {
            return UIUtil.ToCommaString(value);
        }

        public static string ToMoneyString(this long value)
        {
            return UIUtil.ToCommaString(value);
        }

        public static string ToMoneyString(this int value)
        {
            return UIUtil.ToCommaString(value);
        }
    }
}
