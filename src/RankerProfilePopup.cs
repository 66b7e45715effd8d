/*
 * Shows another player's ranking profile: their name, title, heroes, pets and the gear of one
 * selected hero. Show checks the API session and the league UI lock, clears the panel and starts
 * an async profile request. The callback renders only if it is still the latest request for the
 * same session while the popup is active. The sequence counter, raised on each Show and on
 * disable, drops late results, and Update hides the popup once the session changes, the league UI
 * locks or the ranking popup goes away. Render fills the cards and may load a pet prefab through
 * Addressables, whose handle is tracked so it can be released.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using GameStruct;

namespace TordeTec
{
    public sealed class RankerProfilePopup : MonoBehaviour
    {
        /// <summary>
        /// Slots, HintNumbers and gearSlots are read by the same index i, so slot i shows the gear
        /// whose SlotType equals Slots[i] and uses the hint sprite for HintNumbers[i].
        /// </summary>
        static readonly string[] Slots = { "WEAPON", "SUB_WEAPON", "HELMET", "GLOVES", "RING", "NECKLACE", "ARMOR", "PANTS", "BELT", "SHOES", "EARRING", "BRACELET" };
        static readonly int[] HintNumbers = { 1, 2, 7, 6, 11, 10, 3, 4, 8, 5, 9, 12 };
        /// <summary>
        /// Frame colors by grade tier; a tier is shifted down by one and clamped to 0..7, so tier 3
        /// gives Blue and tiers below 1 give Gray.
        /// </summary>
        static readonly string[] Frames = { "Gray", "Green", "Blue", "Orange", "Red", "Purple", "Yellow", "Hologram" };
        public static string HintSprite(int slot)
        {
            // Example: slot 2 (HELMET) maps to hint number 7 and gives Item_equip07.
            return "Item_equip" + HintNumbers[slot].ToString("00");
        }
        public Button close;
        public TextMeshProUGUI title, nickname, titleName, status, equipmentName, petText;
        public Image petIcon;
        public RectTransform[] heroCards;
        public RectTransform[] gearSlots;
        public RankingPopup ranking;
        RankerProfileDto profile;
        /// <summary>
        /// Raised for every request and on every disable; a callback whose captured value no longer
        /// matches is ignored.
        /// </summary>
        int sequence;
        long session;
        /// <summary>
        /// Holds the pending or loaded pet prefab handle, so ReleasePetIcon can release it and
        /// completion callbacks can spot a replaced load.
        /// </summary>
        AsyncOperationHandle<GameObject>? petHandle;
        private void Awake()
        {
            close.onClick.AddListener(Hide);
            // Copying i to j gives each card button its own index; a shared loop variable would
            // make every button select heroCards.Length.
            for (int i = 0; i < heroCards.Length; i++) { int j = i; heroCards[i].Find("Equipment").GetComponent<Button>().onClick.AddListener(() => SelectHero(j)); }
        }
        public void Show(string board, long rank, DateTime snapshotUtc, int? tier = null)
        {
            ApiClient api = ApiClient.Instance;
            // Nothing opens while the API client is missing, its session is not current or the
            // league UI is locked.
            if (api == null || !api.IsCurrentSession(api.SessionGeneration) || PopupManager.IsLeagueUiLocked) return;
            // The session is stored so Update and the callback can tell when it later changes.
            session = api.SessionGeneration; gameObject.SetActive(true); transform.SetAsLastSibling(); Clear();
            TextMeshProUGUI[] texts = GetComponentsInChildren<TextMeshProUGUI>(true); for (int i = 0; i < texts.Length; i++) texts[i].font = GameLogUI.ResolveFont();
            title.text = GameLogUI.L("TEXT_RANKER_PROFILE_TITLE"); status.text = GameLogUI.L("TEXT_STAGE_RANKING_LOADING");
            // The request number is captured before the coroutine starts, so only the newest Show
            // can render.
            int request = ++sequence;
            api.StartCoroutine(api.GetRankerProfile(board, rank, snapshotUtc, result =>
            {
                // The callback may arrive after the popup was closed, destroyed, reopened or the
                // session changed; any of these discards the result.
                if (this == null || !isActiveAndEnabled || sequence != request || !api.IsCurrentSession(session) || PopupManager.IsLeagueUiLocked) return;
                // An expired snapshot closes this popup and asks the ranking list to refresh the
                // board instead of showing an error.
                if (result != null && !result.Ok && result.ErrorCode == "RANKING_SNAPSHOT_EXPIRED") { Hide(); if (ranking != null) ranking.RefreshExpiredProfile(board); return; }
                if (result == null || !result.Ok || result.Data == null || !result.Data.IsValid()) { status.text = GameLogUI.L("TEXT_RANKER_PROFILE_FAILED"); return; }
                Render(result.Data);
            }, session, tier));
            close.Select();
        }
        public void Hide() { gameObject.SetActive(false); }
        void OnDisable() { sequence++; Clear(); }
        void Update()
        {
            ApiClient api = ApiClient.Instance;
            // The popup closes itself every frame in which its session is stale, the league UI is
            // locked or the ranking popup is missing or inactive.
            if (api == null || !api.IsCurrentSession(session) || PopupManager.IsLeagueUiLocked || ranking == null || !ranking.isActiveAndEnabled) Hide();
        }
        void Clear()
        {
            // Releasing first drops any pet icon load still in flight before the fields are reset.
            ReleasePetIcon();
            profile = null; nickname.text = titleName.text = equipmentName.text = petText.text = status.text = "";
            petIcon.gameObject.SetActive(false);
            foreach (RectTransform v in heroCards) v.gameObject.SetActive(false);
            foreach (RectTransform s in gearSlots) s.gameObject.SetActive(false);
            if (ItemTooltip.Instance != null) ItemTooltip.Instance.Hide();
        }
        public void Render(RankerProfileDto value)
        {
            ReleasePetIcon();
            // Rich text is turned off so tags in another player's name show as plain text.
            profile = value; nickname.richText = false; nickname.text = value.UserName;
            titleName.text = GameStruct.TitleRules.IsValid(value.TitleId, false) ? GameLogUI.L(GameStruct.TitleRules.NameAlias(value.TitleId)) : "";
            status.text = value.Heroes.Length == 0 ? GameLogUI.L("TEXT_RANKER_PROFILE_EMPTY") : "";
            for (int i = 0; i < heroCards.Length; i++)
            {
                // Cards beyond the number of heroes are hidden; with no heroes, all cards are
                // hidden and the empty-profile status text is shown.
                RectTransform card = heroCards[i]; bool has = i < value.Heroes.Length; card.gameObject.SetActive(has); if (!has) continue;
                RankerHeroDto hero = value.Heroes[i]; GameStruct.CreatureData creature = SingletonObject<DataGame>.Instance.CommonData.GetCreature(hero.CreatureId);
                Image icon = card.Find("Icon").GetComponent<Image>(); icon.sprite = creature == null ? null : SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_HeroStanding", creature.IconImg); icon.enabled = icon.sprite != null;
                card.Find("Name").GetComponent<TextMeshProUGUI>().text = creature == null ? "—" : GameLogUI.L(creature.NameAlias);
                card.Find("Level").GetComponent<TextMeshProUGUI>().text = "Lv." + hero.Level;
                card.Find("Equipment").GetComponentInChildren<TextMeshProUGUI>().text = GameLogUI.L("TEXT_RANKER_EQUIPMENT");
            }
            // Lists every pet as name and level; a pet missing from the game data shows a dash for
            // its name.
            petText.text = GameLogUI.L("TEXT_MENU_PET") + ": " + (value.Pets.Length == 0 ? "—" : string.Join(" / ", value.Pets.Select(p => { GameStruct.PetData d = SingletonObject<DataGame>.Instance.CommonData.GetPetData(p.DataId); return (d == null ? "—" : GameLogUI.L(d.NameAlias)) + " Lv." + p.Level; })));
            // Only the first pet gets an icon.
            GameStruct.PetData pet = value.Pets.Length == 0 ? null : SingletonObject<DataGame>.Instance.CommonData.GetPetData(value.Pets[0].DataId);
            petIcon.sprite = pet == null ? null : SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Pet", pet.IconImg); petIcon.gameObject.SetActive(petIcon.sprite != null);
            // When the atlas has no icon for a supporter DLC pet, the sprite is taken from a
            // SpriteRenderer in its addressable prefab.
            if (pet != null && pet.SupporterDlc && petIcon.sprite == null && !string.IsNullOrEmpty(pet.Prefab))
            {
                AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(pet.Prefab); petHandle = handle;
                handle.Completed += completed =>
                {
                    // The callback does nothing if the popup is gone or inactive, or if petHandle
                    // now holds a different load.
                    if (this == null || !isActiveAndEnabled || petHandle == null || !petHandle.Value.Equals(completed)) return;
                    if (completed.Status != AsyncOperationStatus.Succeeded || completed.Result == null) { ReleasePetIcon(); return; }
                    SpriteRenderer renderer = completed.Result.GetComponentInChildren<SpriteRenderer>(true); petIcon.sprite = renderer == null ? null : renderer.sprite; petIcon.gameObject.SetActive(petIcon.sprite != null);
                };
            }
            SelectHero(0);
        }
        void ReleasePetIcon()
        {
            // The field is cleared before the release, so a load that completes later fails the
            // handle check in its callback.
            if (petIcon != null) petIcon.sprite = null; AsyncOperationHandle<GameObject>? handle = petHandle; petHandle = null; if (handle != null && handle.Value.IsValid()) Addressables.Release(handle.Value);
        }
        void SelectHero(int index)
        {
            // An index outside the hero list, or no loaded profile, leaves the gear view as it is.
            if (profile == null || index < 0 || index >= profile.Heroes.Length) return;
            if (ItemTooltip.Instance != null) ItemTooltip.Instance.Hide();
            RankerHeroDto hero = profile.Heroes[index];
            GameStruct.CreatureData creature = SingletonObject<DataGame>.Instance.CommonData.GetCreature(hero.CreatureId);
            equipmentName.text = (creature == null ? "" : GameLogUI.L(creature.NameAlias) + " · ") + GameLogUI.L("TEXT_RANKER_EQUIPMENT");
            for (int card = 0; card < heroCards.Length; card++) DeskTabStyle.Apply(heroCards[card].Find("Equipment").GetComponent<Button>(), card == index, false);
            // Gear that cannot be converted for the hero's class comes back null and is dropped;
            // an empty slot shows only its hint sprite and a gray frame.
            GearInstanceProperty[] equipped = hero.Gear.Select(g => g.ToDisplayGear((GameStruct.CreatureType)hero.ClassId)).Where(g => g != null).ToArray();
            for (int i = 0; i < gearSlots.Length; i++)
            {
                RectTransform slot = gearSlots[i]; slot.gameObject.SetActive(true);
                GearInstanceProperty item = equipped.FirstOrDefault(g => g.SlotType == Slots[i]);
                Image icon = slot.Find("Icon").GetComponent<Image>(); icon.sprite = item == null ? null : SingletonObject<DataGame>.Instance.GetItemIconSprite(GameStruct.ItemType.GEAR, item.GearId); icon.enabled = icon.sprite != null;
                Image hint = slot.Find("Hint").GetComponent<Image>(); hint.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Item", HintSprite(i)); hint.gameObject.SetActive(item == null);
                slot.Find("Level").GetComponent<TextMeshProUGUI>().text = item == null ? "" : "Lv." + item.Level;
                slot.GetComponent<Image>().sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Frame", "ItemFrame03_" + Frames[item == null ? 0 : Mathf.Clamp(item.GradeTier - 1, 0, 7)]);
                // The tooltip reads the item captured for this slot when it opens, and it cannot
                // be used to act on the gear.
                ItemTooltipTrigger trigger = slot.GetComponent<ItemTooltipTrigger>(); trigger.gearProvider = () => item; trigger.readOnlyGear = true;
                // Example: class 2, slot 3 gives -1 - 24 - 3 = -28; with 12 slots per class, each
                // class and slot pair gets its own negative id.
                trigger.Set(-1 - hero.ClassId * 12 - i, GameStruct.ItemType.NONE, item == null ? 0 : item.GearId, item != null);
            }
        }
    }
}
