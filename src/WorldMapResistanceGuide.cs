/*
 * Builds and shows a guide to which acts drop the materials that add resistance to armor. Show
 * fills the text fields from the data and text singletons and calls BuildBody, which formats four
 * localized paragraphs. SourceActs checks acts 1 to 4 for each material, and ContainsMaterial
 * walks their reward boxes, including nested random boxes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using GameStruct; using TMPro; using UnityEngine; using UnityEngine.UI;
namespace TordeTec { public sealed class WorldMapResistanceGuide : MonoBehaviour { public TextMeshProUGUI title, body; public Button closeButton; public ScrollRect scroll;
void Awake(){ closeButton.onClick.AddListener(()=>gameObject.SetActive(false)); }
/// <summary>
/// Canvases are updated before scrolling so the new text's height is laid out, and the view then
/// starts at the top.
/// </summary>
public void Show(int difficulty){ gameObject.SetActive(true); title.text = SingletonObject<DataText>.Instance.GetText("TEXT_WORLDMAP_RESIST_GUIDE_TITLE"); body.font = GameLogUI.ResolveFont(); body.text=BuildBody(SingletonObject<DataGame>.Instance.CommonData,difficulty,SingletonObject<DataText>.Instance.GetText,(a,v)=>SingletonObject<DataText>.Instance.GetTextValue(a,v)); Canvas.ForceUpdateCanvases(); scroll.verticalNormalizedPosition=1; }
public static string BuildBody(CommonData data,int difficulty,Func<string,string> text,Func<string,object[],string> format){
// Difficulty is clamped to 1..5 to index the name table, so 0 becomes normal and 7 becomes
// inferno.
var name=new[]{"TEXT_DIFFICULTY_NORMAL","TEXT_DIFFICULTY_HARD","TEXT_DIFFICULTY_NIGHTMARE","TEXT_DIFFICULTY_HELL","TEXT_DIFFICULTY_INFERNO"}; difficulty=Math.Max(1,Math.Min(5,difficulty));
var pool=data.GetEnchantAffixesByKind("SUFFIX","ARMOR");
// Sums the chance of every resistance suffix in the armor suffix pool; red does the same for
// damage reduction.
var res=pool.Where(a=>IsResistance(a.StatType)).Sum(a=>EnhancementSelectionRules.EnchantChance(pool,a));
var red=pool.Where(a=>a.StatType=="DMG_REDUCE").Sum(a=>EnhancementSelectionRules.EnchantChance(pool,a));
// Fraction to percent with at most one decimal and a dot separator: 0.125 gives 12.5.
string Percent(double value)=>(100*value).ToString("0.#",System.Globalization.CultureInfo.InvariantCulture);
string ActList(IEnumerable<int> acts)=>string.Join(" · ",acts.Select(a=>format("TEXT_WORLDMAP_ACT_TAB",new object[]{a})));
return format("TEXT_WORLDMAP_RESIST_GUIDE_INTRO",new object[]{text(name[difficulty-1])})+"\n\n"+
format("TEXT_WORLDMAP_RESIST_GUIDE_AWAKEN",new object[]{"<color=#FFD681>"+text("TEXT_TOOLTIP_MAT_AWAKEN")+"</color>",ActList(SourceActs(data,difficulty,ItemType.AWAKEN_SCROLL,true)),ActList(SourceActs(data,difficulty,ItemType.AWAKEN_SCROLL,false))})+"\n\n"+
format("TEXT_WORLDMAP_RESIST_GUIDE_ENCHANT",new object[]{"<color=#FFD681>"+text("TEXT_TOOLTIP_MAT_ENCHANT")+"</color>",ActList(SourceActs(data,difficulty,ItemType.RANDOM_ENCHANT_SCROLL,null)),text("NAME_SCROLL_SUFFIX"),Percent(res),Percent(red)})+"\n\n"+
format("TEXT_WORLDMAP_RESIST_GUIDE_GEM",new object[]{"<color=#FFD681>"+text("TEXT_TOOLTIP_MAT_GEM")+"</color>",ActList(SourceActs(data,difficulty,ItemType.RED_CRYSTAL,null))}); }
static bool IsResistance(string stat){return stat=="ELEM_RESIST"||stat=="FIRE_RES"||stat=="COLD_RES"||stat=="LIGHT_RES"||stat=="CHAOS_RES";}
/// <summary>
/// For act 2, stage 11 gives the normal box and stage 20 the boss box. normalOnly true checks only
/// the normal box, false only the next box id and the boss box, and null checks both. An awaken
/// scroll counts in a normal box only where the act is allowed at this difficulty.
/// </summary>
public static List<int> SourceActs(CommonData data,int difficulty,ItemType type,bool? normalOnly){var result=new List<int>(); for(int act=1;act<=4;act++){int normal=LeagueStage.GetActNormalBoxId((act-1)*10+1); bool inNormal=normalOnly!=false && !(type==ItemType.AWAKEN_SCROLL&&!data.IsAwakenActAllowed(difficulty,act))&&ContainsMaterial(data,normal,type,new HashSet<int>()); bool inBoss=normalOnly!=true&&(ContainsMaterial(data,normal+1,type,new HashSet<int>())||ContainsMaterial(data,LeagueStage.GetActBossBoxId((act-1)*10+10),type,new HashSet<int>())); if(inNormal||inBoss)result.Add(act);} return result;}
/// <summary>
/// Entries with no chance or a zero maximum are skipped. The visited set stops a box from being
/// read twice, so reward loops end.
/// </summary>
static bool ContainsMaterial(CommonData data,int boxId,ItemType type,HashSet<int> visited){if(!visited.Add(boxId)||data.randomBoxData==null||data.randomRewardData==null||!data.randomBoxData.TryGetValue(boxId,out var box)||!data.randomRewardData.TryGetValue(box.RandomRewardGroup,out var rewards))return false;foreach(var r in rewards){if(r.Prob<=0||r.ValueMax<=0)continue;if(r.RewardType==type)return true;if(r.RewardType==ItemType.RANDOM_REWARD_BOX&&ContainsMaterial(data,r.Id,type,visited))return true;}return false;}
}
}
