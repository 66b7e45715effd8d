using GameStruct;

namespace TordeTec
{
    // 수집 능력치 값을 표시 문자열로 만듭니다. 정수형 능력치 외에는 % 를 붙입니다.
    internal static class CollectionAbilityFormatter
    {
        internal static string FormatValue(AbilityType abilityType, double value)
        {
            // MOVE_SPEED gets no percent sign. For example, 12.5 gives "12.5%" and 3 gives "3%".
            string suffix = abilityType == AbilityType.MOVE_SPEED ? string.Empty : "%";
            return value.ToString("0.##") + suffix;
        }
    }
}
