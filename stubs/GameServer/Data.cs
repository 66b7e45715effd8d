// Stand-in for the game's server (not the real server): reads the data tables the client ships (Assets/Data/*.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GameServer
{
    /// <summary>The tables the stand-in uses, read once at startup. Rows are the &lt;item&gt; elements of each file.</summary>
    public sealed class GameData
    {
        public const int MaxStage = 40;
        static readonly long[] SellBaseByGrade = { 1, 3, 9, 27, 81, 243, 972, 3888 };
        static readonly string[] GradeNames = { "GRADE1", "GRADE2", "GRADE3", "GRADE4", "GRADE5", "GRADE6", "GRADE7", "GRADE8" };

        readonly Dictionary<string, List<XElement>> tables = new Dictionary<string, List<XElement>>();
        public readonly Dictionary<string, double> Rules = new Dictionary<string, double>();
        /// <summary>Starting heroes: the first creature of each hero class, as (class type 1..5, creature id).</summary>
        public readonly List<(int Type, int Id)> StartHeroes = new List<(int, int)>();

        public GameData(string dir)
        {
            foreach (string file in Directory.GetFiles(dir, "*.xml"))
            {
                try { tables[Path.GetFileNameWithoutExtension(file)] = XDocument.Load(file).Root.Elements("item").ToList(); }
                catch (Exception e) { Console.Error.WriteLine("skip " + file + ": " + e.Message); }
            }
            foreach (XElement r in Rows("rule_server"))
                Rules[Str(r, "Key")] = Num(r, "Value");
            // Hero classes are the creature types other than monsters (MAX); hero ids are (type - 1) * 100 + 1...
            foreach (XElement r in Rows("creature"))
            {
                string type = Str(r, "Type");
                int id = Int(r, "Id");
                if (type == "MAX" || id <= 0 || id > 500) continue;
                int cls = (id - 1) / 100 + 1;
                if (!StartHeroes.Any(h => h.Type == cls)) StartHeroes.Add((cls, id));
            }
            StartHeroes.Sort((a, b) => a.Type.CompareTo(b.Type));
        }

        /// <summary>Walks up from the program folder and the working folder to the repo's Assets/Data.</summary>
        public static string FindDataDir()
        {
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    string p = Path.Combine(d.FullName, "Assets", "Data");
                    if (Directory.Exists(p)) return p;
                }
            }
            return null;
        }

        public List<XElement> Rows(string table) => tables.TryGetValue(table, out var l) ? l : new List<XElement>();
        public XElement Row(string table, string key, int value) => Rows(table).FirstOrDefault(r => Int(r, key) == value);
        public double Rule(string key, double fallback = 0) => Rules.TryGetValue(key, out double v) ? v : fallback;

        public static string Str(XElement r, string name) => r?.Element(name)?.Value?.Trim() ?? "";
        public static double Num(XElement r, string name) =>
            double.TryParse(Str(r, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        public static int Int(XElement r, string name) => (int)Num(r, name);

        /// <summary>Battle contents id of a stage: (difficulty - 1) * 40 + stage.</summary>
        public static int ContentsId(int stage, int difficulty) => (difficulty - 1) * MaxStage + stage;
        public XElement Contents(int stage, int difficulty) => Row("battle_contents", "Id", ContentsId(stage, difficulty));
        public static int Act(int stage) => (Math.Clamp(stage, 1, MaxStage) - 1) / 10 + 1;
        /// <summary>Box of a stash kind (0 normal, 1 stage boss, 2 act boss) for the act of a stage.</summary>
        public static int BoxId(int kind, int stage) => 11000 + Act(stage) * 10 + 1 + kind;

        /// <summary>Total exp needed to reach a level (sum of RequireExp of levels 2..level).</summary>
        public double LevelTotalExp(int level) =>
            Rows("level_exp").Where(r => Int(r, "Level") >= 2 && Int(r, "Level") <= level).Sum(r => Num(r, "RequireExp"));
        public int MaxLevel => Math.Max(1, Rows("level_exp").Select(r => Int(r, "Level")).DefaultIfEmpty(1).Max());

        public static int GradeIndex(string grade)
        {
            int i = Array.FindIndex(GradeNames, g => string.Equals(g, grade, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
            return int.TryParse(grade, out int n) && n >= 1 && n <= 8 ? n - 1 : -1;
        }

        /// <summary>Sale price of one gear: grade base price times 1 + (level - 1) * GEAR_LEVEL_COEF_STEP.</summary>
        public long GearSellPrice(int gradeIndex, int level)
        {
            double coef = 1.0 + Math.Max(0, level - 1) * Rule("GEAR_LEVEL_COEF_STEP");
            long p = (long)Math.Round(SellBaseByGrade[Math.Clamp(gradeIndex, 0, 7)] * coef);
            return p < 1 ? 1 : p;
        }

        /// <summary>Sale price of one material unit by its table grade; coin chests use COIN_CHEST_SELL_PRICE.</summary>
        public long MaterialSellPrice(int itemType, int id)
        {
            if (itemType == ItemTypes.Grocery && id == 601) return (long)Rule("COIN_CHEST_SELL_PRICE", 100);
            int grade = MaterialGrade(itemType, id);
            return grade < 0 ? 0 : SellBaseByGrade[grade];
        }

        /// <summary>Grade index 0..7 of a material by its table; -1 when it has none.</summary>
        public int MaterialGrade(int itemType, int id)
        {
            int grade = -1;
            if (itemType == ItemTypes.Gem) grade = GradeIndex(Str(Row("gem", "Id", id), "Grade"));
            else if (itemType == ItemTypes.AwakenMaterial) grade = GradeIndex(Str(Row("awaken_material", "Id", id), "Grade"));
            else if (itemType == ItemTypes.Scroll && (id >= 1 && id <= 8 || id >= 11 && id <= 18)) grade = (id - 1) % 10;
            else if (itemType == ItemTypes.Grocery && Row("grocery", "Id", id) != null) grade = Math.Clamp(Int(Row("grocery", "Id", id), "Grade") / 4, 0, 7);
            return grade;
        }
    }

    /// <summary>GameStruct.ItemType numbers the stand-in writes (they must match the client's enum).</summary>
    public static class ItemTypes
    {
        public const int Gold = 1, Diamond = 2, Exp = 3, Box = 6, Grocery = 7, Gear = 8, Gem = 9, AwakenMaterial = 10, Scroll = 11;

        /// <summary>The number of a RewardType name as the data writes it; -1 when unknown.</summary>
        public static int FromName(string name)
        {
            switch ((name ?? "").ToUpperInvariant())
            {
                case "NONE": return 0;
                case "GOLD": return Gold;
                case "DIAMOND": return Diamond;
                case "EXP": return Exp;
                case "BOX": case "RANDOM_BOX": return Box;
                case "GROCERY": case "CRAFTMATERIAL": return Grocery;
                case "GEAR": return Gear;
                case "GEM": return Gem;
                case "AWAKEN_MATERIAL": return AwakenMaterial;
                case "ENCHANT_AFFIX_SCROLL": return Scroll;
                default: return -1;
            }
        }
    }
}
