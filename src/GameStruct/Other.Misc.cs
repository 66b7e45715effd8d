using System;
using System.Collections.Generic;
using System.Globalization;
using FreeNet;

namespace GameStruct
{
    /// <summary>Receives every message of a FreeNet connection (ProcessPacket).</summary>
    public interface IPacketHandler
    {
        void on_recv(CPacket msg);
    }

    /// <summary>One chat line: who wrote it, where it goes and, for system lines, what happened.</summary>
    public class Chat
    {
        public long UserNo;
        public string Name;
        public string Content;
        public int ServerNo;
        public int League;
        /// <summary>Zero-based stage ranking; shown as rank + 1.</summary>
        public int StageRanking;
        public int CostumeId;
        public int Index;
        public DateTime ChatTime;
        public ChatType Type;
        public SystemMsgType SystemMsgType;
        public ItemGrade ItemGrade;
        public int DataId;
        public int TranscendenceLevel;
        public int Page;
    }

    /// <summary>What one equipped hero gained from an offline reward, before and after.</summary>
    public class OfflineHeroExpInfo
    {
        public CreatureType Type;
        public int HeroDataId;
        public int LevelBefore;
        /// <summary>Progress inside the level, 0 to 1.</summary>
        public double ProgressBefore;
        public int LevelAfter;
        public double ProgressAfter;
        public long ExpGained;
        public long MasteryExpGained;
    }

    /// <summary>One ability of a costume or vehicle.</summary>
    [Serializable]
    public struct AbilityInfo
    {
        public AbilityType Type;
        public double Value;
        public AbilityFormulaType FormulaType;
    }

    /// <summary>Inventory containers: the bag is 0 and warehouse pages are numbered from 1.</summary>
    public enum InventoryContainer
    {
        Bag = 0,
        WarehouseFirst = 1,
    }

    /// <summary>A gear kind the account has ever owned, at one grade tier.</summary>
    [Serializable]
    public sealed class GearDiscoveryKey : IEquatable<GearDiscoveryKey>
    {
        public int GearId;
        public int GradeTier;

        public GearDiscoveryKey()
        {
        }

        public GearDiscoveryKey(int gearId, int gradeTier)
        {
            GearId = gearId;
            GradeTier = gradeTier;
        }

        public bool Equals(GearDiscoveryKey other)
        {
            return other != null && GearId == other.GearId && GradeTier == other.GradeTier;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GearDiscoveryKey);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(GearId, GradeTier);
        }
    }

    /// <summary>Gear instances marked "new" in the inventory until seen or gone.</summary>
    public static class NewGearIds
    {
        private static readonly HashSet<long> _ids = new HashSet<long>();

        public static int Count => _ids.Count;

        public static bool Add(long instanceId)
        {
            return _ids.Add(instanceId);
        }

        public static bool Contains(long instanceId)
        {
            return _ids.Contains(instanceId);
        }

        public static bool Remove(long instanceId)
        {
            return _ids.Remove(instanceId);
        }

        public static void Clear()
        {
            _ids.Clear();
        }

        public static int RemoveWhere(Predicate<long> match)
        {
            return _ids.RemoveWhere(match);
        }
    }

    /// <summary>The device's region, sent as the country code of a new account.</summary>
    public static class PreciseLocale
    {
        /// <summary>Two-letter ISO region of the current culture; "" when it has none.</summary>
        public static string GetRegion()
        {
            try
            {
                string name = CultureInfo.CurrentCulture.Name;
                if (string.IsNullOrEmpty(name))
                    return "";
                return new RegionInfo(name).TwoLetterISORegionName;
            }
            catch (ArgumentException)
            {
                return "";
            }
        }
    }

    /// <summary>Small helpers for data reading and random rolls.</summary>
    public static class GameUtil
    {
        /// <summary>A whole number from min (inclusive) to max (exclusive); min when the range is empty.</summary>
        public static int Random(int min, int max)
        {
            return max <= min ? min : System.Random.Shared.Next(min, max);
        }

        public static long Random(long min, long max)
        {
            return max <= min ? min : System.Random.Shared.NextInt64(min, max);
        }

        public static double Random(double min, double max)
        {
            return max <= min ? min : min + System.Random.Shared.NextDouble() * (max - min);
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>Text of the child element (then attribute) with that name; "" when missing.</summary>
        public static string GetString(System.Xml.XmlNode node, string name)
        {
            if (node == null || string.IsNullOrEmpty(name))
                return "";
            System.Xml.XmlNode child = node.SelectSingleNode(name);
            if (child != null)
                return child.InnerText;
            System.Xml.XmlAttribute attribute = node.Attributes != null ? node.Attributes[name] : null;
            return attribute != null ? attribute.Value : "";
        }

        /// <summary>The value as a float (invariant culture); 0 when missing or not a number.</summary>
        public static float GetFloat(System.Xml.XmlNode node, string name)
        {
            float value;
            return float.TryParse(GetString(node, name).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        /// <summary>The value as an enum member, by name (any case) or number; default when missing or unknown.</summary>
        public static T GetEnum<T>(System.Xml.XmlNode node, string name) where T : struct, Enum
        {
            T value;
            string text = GetString(node, name).Trim();
            return text.Length > 0 && Enum.TryParse(text, true, out value) ? value : default(T);
        }
    }

    /// <summary>Account-wide game logic helpers (GameLogic.Instance).</summary>
    public sealed class GameLogic
    {
        public static readonly GameLogic Instance = new GameLogic();

        private GameLogic()
        {
        }

        /// <summary>The text without any white-space characters.</summary>
        public string RemoveWhiteSpace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            var chars = new System.Text.StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c))
                    chars.Append(c);
            }
            return chars.ToString();
        }

        /// <summary>The pattern a user name must match: NicknameRules' length and characters.</summary>
        public string GetNameRegexPattern()
        {
            return "^[\\p{L}\\p{Nd}_\\-]{" + NicknameRules.MinLength.ToString(CultureInfo.InvariantCulture) + ","
                + NicknameRules.MaxLength.ToString(CultureInfo.InvariantCulture) + "}$";
        }

        /// <summary>
        /// The highest promotion the account holds: promotion achievements have id = promotion id
        /// + 200, and holding one means that promotion was reached. 0 when it holds none.
        /// </summary>
        public int GetCurrentPromotionId(CommonData commonData, PropertyStorage storage)
        {
            if (commonData == null || storage == null)
                return 0;
            int current = 0;
            foreach (AchievementData data in commonData.GetAchievementDatasByType(AchievementType.PROMOTION))
            {
                int promotionId = data.Id - 200;
                if (promotionId > current && storage.GetAchievement(data.Id) != null)
                    current = promotionId;
            }
            return current;
        }
    }
}
