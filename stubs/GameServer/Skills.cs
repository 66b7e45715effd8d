// Stand-in for the game's server (not the real server): skill levels, passives, decks and skill preset pages.
using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// Skill points: a hero earns LEVEL_UP_STATUS_POINT a level; each skill or passive level on a preset page costs one point
    /// of that page. The hero's StatPoint in the state is what is left on the selected stage page.
    /// </summary>
    public sealed partial class Server
    {
        void RegisterSkills()
        {
            foreach (string op in new[] { "levelup", "max", "decrease", "reset" })
            {
                string o = op;
                On("POST", "/skill/active/" + o, c => SkillLevel(c, false, o));
                On("POST", "/skill/passive/" + o, c => SkillLevel(c, true, o));
            }
            On("POST", "/skill/deck/slot", c => Deck(c, true));
            On("POST", "/skill/deck/unequip", c => Deck(c, false));
            On("POST", "/skill/preset/stage", c => SelectPreset(c, false));
            On("POST", "/skill/preset/league", c => SelectPreset(c, true));
        }

        static JObject Presets(Player p) => (JObject)p.S["SkillPresets"];

        /// <summary>The page named in the request; a stale pageRevision is refused (412, not retried by the client).</summary>
        static JObject PageOf(Ctx c)
        {
            int page = c.B<int>("page");
            JObject pg = ((JArray)Presets(c.P)["Pages"]).OfType<JObject>().FirstOrDefault(x => (int)x["Page"] == page)
                ?? throw new ApiError(400, "SKILL_PAGE_INVALID");
            if (c.B<long>("pageRevision") != (long)pg["Revision"]) throw new ApiError(412, "SKILL_PAGE_STALE");
            return pg;
        }

        int Earned(JObject hero) => (int)(((int)hero["Level"] - 1) * data.Rule("LEVEL_UP_STATUS_POINT", 1));

        static int Spent(Player p, JObject page, int type)
        {
            var ids = p.Heroes.Where(h => (int)h["Type"] == type).Select(h => (int)h["DataId"]).ToList();
            return page["Skills"].Where(s => (int)s["Type"] == type).Sum(s => (int)s["Level"])
                + page["HeroPassives"].Where(s => ids.Contains((int)s["HeroId"])).Sum(s => (int)s["Level"]);
        }

        /// <summary>Copies the selected stage page to the top-level lists and recomputes each hero's free points.</summary>
        void SyncSkills(Player p)
        {
            JObject presets = Presets(p);
            JObject stage = ((JArray)presets["Pages"]).OfType<JObject>().First(x => (int)x["Page"] == (int)presets["SelectedStagePage"]);
            p.S["Skills"] = stage["Skills"].DeepClone();
            p.S["Decks"] = stage["Decks"].DeepClone();
            p.S["HeroPassives"] = stage["HeroPassives"].DeepClone();
            foreach (JObject h in p.Heroes.OfType<JObject>().Where(h => (int)h["EquipState"] == 1))
                h["StatPoint"] = Math.Max(0, Earned(h) - Spent(p, stage, (int)h["Type"]));
        }

        JToken SkillLevel(Ctx c, bool passive, string op)
        {
            Player p = c.P;
            JObject page = PageOf(c);
            int type = c.B<int>("type");
            JObject hero = EquippedHero(p, type) ?? throw new ApiError(400, "BAD_TARGET");
            int id = c.B<int>(passive ? "passiveId" : "skillGroupId");
            int max;
            JArray list = (JArray)page[passive ? "HeroPassives" : "Skills"];
            JObject row;
            if (passive)
            {
                if (!data.Rows("hero_passive").Any(r => GameData.Int(r, "PassiveId") == id)) throw new ApiError(404, "SKILL_NOT_FOUND");
                XElement ability = data.Rows("hero_passive_ability").FirstOrDefault();
                max = Math.Max(1, GameData.Str(ability?.Element("PassiveInfo"), "ValueList").Split(',', StringSplitOptions.RemoveEmptyEntries).Length);
                // As the client's SkillDomainRules.PassiveInvestmentMaxLevel: one more level every 5 hero levels.
                max = Math.Min(max, (int)hero["Level"] / 5 + 1);
                row = list.OfType<JObject>().FirstOrDefault(s => (int)s["HeroId"] == (int)hero["DataId"] && (int)s["PassiveId"] == id);
            }
            else
            {
                XElement skill = data.Rows("skill").FirstOrDefault(r => GameData.Int(r, "Id") == id || GameData.Int(r, "GroupId") == id && id > 0)
                    ?? throw new ApiError(404, "SKILL_NOT_FOUND");
                max = GameData.Int(skill, "MaxLevel") > 0 ? GameData.Int(skill, "MaxLevel") : 10;
                row = list.OfType<JObject>().FirstOrDefault(s => (int)s["Type"] == type && (int)s["DataId"] == id);
            }
            int level = row == null ? 0 : (int)row["Level"];
            int free = Earned(hero) - Spent(p, page, type);
            int target = op == "levelup" ? level + 1 : op == "max" ? Math.Min(max, level + free) : op == "decrease" ? level - 1 : 0;
            if (op == "levelup" || op == "max")
            {
                if (level >= max) throw new ApiError(409, "SKILL_MAX_LEVEL");
                if (free < 1) throw new ApiError(409, "NOT_ENOUGH_STAT_POINT");
            }
            else if (level < 1) throw new ApiError(409, "SKILL_NOT_LEARNED");
            if (row == null)
            {
                row = passive ? Obj(new { UserNo = p.UserNo, HeroId = (int)hero["DataId"], PassiveId = id, Level = 0 })
                    : Obj(new { UserNo = p.UserNo, Type = type, DataId = id, Count = 0, Level = 0, TranscendenceLevel = 1 });
                list.Add(row);
            }
            row["Level"] = target;
            if (target == 0)
            {
                row.Remove();
                if (!passive) RemoveFromDeck(page, type, id);
            }
            return Changed(p, page);
        }

        static JArray DeckSlots(JObject page, int type) =>
            (JArray)(((JArray)page["Decks"]).OfType<JObject>().FirstOrDefault(d => (int)d["DeckIndex"] == type - 1)
                ?? throw new ApiError(400, "BAD_TARGET"))["SkillIdList"];

        static bool RemoveFromDeck(JObject page, int type, int skillId)
        {
            bool found = false;
            JArray slots = DeckSlots(page, type);
            for (int i = 0; i < slots.Count; i++)
                if ((int)slots[i] == skillId) { slots[i] = 0; found = true; }
            return found;
        }

        /// <summary>Deck of a class = deck index type - 1; a skill must be learned on the page to be slotted.</summary>
        JToken Deck(Ctx c, bool slot)
        {
            Player p = c.P;
            JObject page = PageOf(c);
            int type = c.B<int>("type"), skill = c.B<int>("skillId");
            if (type < 1 || type > 5) throw new ApiError(400, "BAD_TARGET");
            if (slot)
            {
                int index = c.B<int>("slotIndex");
                JArray slots = DeckSlots(page, type);
                if (index < 0 || index >= slots.Count) throw new ApiError(400, "BAD_REQUEST");
                if (!page["Skills"].Any(s => (int)s["Type"] == type && (int)s["DataId"] == skill && (int)s["Level"] > 0))
                    throw new ApiError(409, "SKILL_NOT_LEARNED");
                RemoveFromDeck(page, type, skill);
                slots[index] = skill;
            }
            else if (!RemoveFromDeck(page, type, skill)) throw new ApiError(409, "SKILL_UNEQUIPPED");
            return Changed(p, page);
        }

        JObject Changed(Player p, JObject page)
        {
            page["Revision"] = (long)page["Revision"] + 1;
            JObject presets = Presets(p);
            if ((int)page["Page"] == (int)presets["SelectedStagePage"]) presets["StageBuildRevision"] = (long)presets["StageBuildRevision"] + 1;
            SyncSkills(p);
            return Done(p);
        }

        JToken SelectPreset(Ctx c, bool league)
        {
            Player p = c.P;
            JObject presets = Presets(p);
            int page = c.B<int>("page");
            if (page < 1 || page > 3) throw new ApiError(400, "SKILL_PAGE_INVALID");
            string rev = league ? "LeagueSelectionRevision" : "StageSelectionRevision";
            if (c.B<long>("selectionRevision") != (long)presets[rev]) throw new ApiError(412, "SKILL_PRESET_STALE");
            presets[league ? "SelectedLeaguePage" : "SelectedStagePage"] = page;
            presets[rev] = (long)presets[rev] + 1;
            if (!league) presets["StageBuildRevision"] = (long)presets["StageBuildRevision"] + 1;
            SyncSkills(p);
            return Done(p);
        }
    }
}
