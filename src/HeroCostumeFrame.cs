/*
 * Drives a hero costume panel for one creature class: a list of costume rows built once from a
 * template, each row showing six collection pieces, plus a detail area for the selected costume
 * with equip and representative-hero buttons. SetClass is the entry point; it builds the rows on
 * first use, selects the class's equipped costume and refreshes the rows and the detail, and
 * inventory and hero events repeat those two refreshes while the panel is enabled and built.
 * Costume numbers map to creature ids and gear collection ids by arithmetic, and a costume counts
 * as unlocked ("latched") once player storage holds its gear collection, except costume 1, the
 * base look, which is always usable. Representative-hero calls run as ApiClient coroutines tagged
 * with a session generation and a local request counter, so late replies do not overwrite newer UI
 * state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// Attach to the costume panel root; Resolve looks up missing serialized references by child
    /// path, so the hierarchy names it searches must stay stable.
    /// </summary>
    public class HeroCostumeFrame : MonoBehaviour
    {
        /// <summary>
        /// Each costume's gear collection is expected to list exactly this many pieces;
        /// HasAllRequiredPieces rejects any other count, and rows always build this many slots.
        /// </summary>
        const int PiecesPerCostume = 6;
        /// <summary>
        /// A costume's gear collection id is this base plus its creature id, e.g. creature 105 uses
        /// collection 10105.
        /// </summary>
        const int GearCollectionIdBase = 10000;
        const string GearAtlas = "UI_Gear";
        const string HeroAtlas = "UI_HeroStanding";

        [Header("리스트 (비우면 이름으로 자동 탐색)")]
        [SerializeField] Transform listContent;
        [SerializeField] GameObject listItemTemplate;
        /// <summary>
        /// Piece frame prefab per grade index; EnsureBuilt maps costumes 2..16 to indices 0..7, so
        /// all eight entries are used.
        /// </summary>
        private static readonly string[] PieceFramePrefabs = new[]
        {
            "ItemFrame2_Gray", "ItemFrame2_Green", "ItemFrame2_Blue", "ItemFrame2_Orange",
            "ItemFrame2_Red", "ItemFrame2_Purple", "ItemFrame2_Yellow", "ItemFrame2_White"
        };
        /// <summary>
        /// Indexed by difficulty minus one, so difficulties 1 to 5 are the only ones with a name;
        /// others fall back to the locked text or to the number.
        /// </summary>
        private static readonly string[] DifficultyAliases = new[] { "TEXT_DIFFICULTY_NORMAL", "TEXT_DIFFICULTY_HARD", "TEXT_DIFFICULTY_NIGHTMARE", "TEXT_DIFFICULTY_HELL", "TEXT_DIFFICULTY_INFERNO" };
        /// <summary>
        /// Ability text colour for a latched collection; DimAbilityColor is used while it is still
        /// locked.
        /// </summary>
        private static readonly Color UnlockedColor = new Color(0.99f, 0.72f, 0.23f, 1f);
        private static readonly Color DimAbilityColor = new Color(0.549f, 0.549f, 0.6f, 1f);

        [Header("상단 상세 (비우면 자동 탐색)")]
        [SerializeField] Image topHeroIcon;
        [SerializeField] TextMeshProUGUI topHeroName;
        [SerializeField] TextMeshProUGUI topDesc;
        [SerializeField] Button btnEquip;

        /// <summary>
        /// Set only through SetClass, which accepts Tank through Speed; CreatureType.None means no
        /// class yet and RefreshRepresentative skips work then.
        /// </summary>
        CreatureType currentClass;
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Costume number, not creature id; 1 is the base appearance and the rows cover 2 to 16.
        /// </summary>
        int selectedCostumeNo = 1;
        /// <summary>
        /// Stays false if Resolve finds no list content or template, so the next SetClass tries to
        /// build again.
        /// </summary>
        bool built = false;
        /// <summary>
        /// Kept separately from built so a retried EnsureBuilt does not add a second equip
        /// listener.
        /// </summary>
        bool equipHooked;

        public Button representativeButton;
        public Button baseAppearanceButton;
        public TextMeshProUGUI representativeStatus;
        /// <summary>
        /// The busy flag blocks overlapping saves; the counter lets a callback tell whether it
        /// still belongs to the latest request and the current enable cycle.
        /// </summary>
        bool representativeBusy; int representativeRequest;
        /// <summary>
        /// The base-appearance button only selects costume 1 for the detail view; it does not equip
        /// or save anything by itself.
        /// </summary>
        void Awake()
        {
            if (representativeButton != null)
                representativeButton.onClick.AddListener(SetRepresentative);
            if (baseAppearanceButton != null) baseAppearanceButton.onClick.AddListener(delegate { SelectCostume(1); });
        }
        /// <summary>
        /// Saves the selected costume's creature id as the representative hero, showing a saving
        /// state until the server replies.
        /// </summary>
        void SetRepresentative()
        {
            var api = ApiClient.Instance;
            // Refuses to start while a save is in flight or when the API client reports that its
            // own current generation is not a live session.
            if (representativeBusy || api == null || !api.IsCurrentSession(api.SessionGeneration)) return;
            representativeBusy = true;
            int requested = CostumeCreatureId(selectedCostumeNo);
            // Session and revision are captured now so the reply is checked against the state when
            // the request was sent, not when it arrives.
            long session = api.SessionGeneration; long revision = RepresentativeHeroSelection.Revision;
            // Each new request increments the counter; only the callback holding the latest value
            // may update this panel.
            int request = ++representativeRequest;
            RefreshRepresentative();
            api.StartCoroutine(api.SetRepresentativeHero(requested, revision, result =>
            {
                bool current = api.IsCurrentSession(session);
                // A reply from an older session is treated as failure even if the server accepted
                // it, so its data is never applied.
                bool ok = current && result != null && result.Ok && result.Data != null;
                // Accepting the result happens before the this-null check, so the shared selection
                // is updated even if this panel was destroyed meanwhile.
                if (ok) RepresentativeHeroSelection.Accept(result.Data, session);
                // Stops here when the panel was destroyed or when a newer request or an OnDisable
                // call has moved the counter on.
                if (this == null || request != representativeRequest) return;
                representativeBusy = false;
                if (representativeStatus != null) representativeStatus.text = ok ? "" : GameLogUI.L("TEXT_REPRESENTATIVE_FAILED");
                RefreshRepresentative();
                // On failure within the same session, re-reads the stored representative so the
                // button reflects the server's value.
                if (!ok && current) ReadRepresentative();
            }, session));
        }
        /// <summary>
        /// Fetches the server's representative hero for the current session and hands it to
        /// RepresentativeHeroSelection; the Changed subscription then refreshes the button.
        /// </summary>
        void ReadRepresentative()
        {
            var api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(api.SessionGeneration)) return;
            long session = api.SessionGeneration;
            api.StartCoroutine(api.GetRepresentativeHero(result => { if (result != null && result.Ok) RepresentativeHeroSelection.Accept(result.Data, session); }, session));
        }
        /// <summary>
        /// Representative button state for the selected costume: enabled only when the hero is
        /// owned, not already representative, and no save is pending.
        /// </summary>
        void RefreshRepresentative()
        {
            if (representativeButton == null || currentClass == CreatureType.None) return;
            int creatureId = CostumeCreatureId(selectedCostumeNo);
            // Ownership means storage has a hero status for this class and creature id; the base
            // costume 1 passes this the same way as any other.
            bool owned = Player.Instance != null && Player.Instance.Storage.GetHeroStatus(currentClass, creatureId) != null;
            bool selected = creatureId == RepresentativeHeroSelection.Current;
            representativeButton.interactable = owned && !selected && !representativeBusy;
            representativeButton.GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L(representativeBusy ? "TEXT_REPRESENTATIVE_SAVING" : selected ? "TEXT_REPRESENTATIVE_SELECTED" : "TEXT_REPRESENTATIVE_SET");
            // The tooltip texts may hold a literal backslash-n sequence, which is turned into a
            // real line break here.
            representativeButton.GetComponent<DeskTooltipTrigger>().SetText(GameLogUI.L(owned ? "TEXT_REPRESENTATIVE_TOOLTIP" : "TEXT_REPRESENTATIVE_LOCKED").Replace("\\n", "\n"), false, null);
            if (baseAppearanceButton != null) baseAppearanceButton.GetComponentInChildren<TextMeshProUGUI>(true).text = GameLogUI.L("TEXT_REPRESENTATIVE_BASE");
        }
        /// <summary>
        /// Resets the busy flag in case a save was still running when the panel was last disabled,
        /// then reloads the representative from the server.
        /// </summary>
        private void OnEnable()
        {
            // Each handler is removed before being added so repeated enable cycles leave exactly
            // one subscription.
            representativeBusy = false; RepresentativeHeroSelection.Changed -= RefreshRepresentative; RepresentativeHeroSelection.Changed += RefreshRepresentative;
            if (representativeStatus != null) representativeStatus.text = "";
            ReadRepresentative();
            Player.InventoryChangedEvent -= OnInventoryChanged;
            Player.InventoryChangedEvent += OnInventoryChanged;
            Player.HeroChangedEvent -= OnHeroChanged;
            Player.HeroChangedEvent += OnHeroChanged;
        }

        /// <summary>
        /// Bumping the counter makes any in-flight representative callback return early instead of
        /// touching a disabled panel.
        /// </summary>
        private void OnDisable()
        {
            representativeRequest++;
            RepresentativeHeroSelection.Changed -= RefreshRepresentative;
            Player.InventoryChangedEvent -= OnInventoryChanged;
            Player.HeroChangedEvent -= OnHeroChanged;
        }

        /// <summary>
        /// Repeats the unsubscription in case the object is destroyed without passing through
        /// OnDisable.
        /// </summary>
        void OnDestroy()
        {
            Player.InventoryChangedEvent -= OnInventoryChanged;
            Player.HeroChangedEvent -= OnHeroChanged;
        }

        void OnInventoryChanged()
        {
            if (!isActiveAndEnabled || !built) return;
            RefreshRows();
            RefreshTopDetail();
        }

        /// <summary>
        /// A None type is treated as a change to any class; otherwise only changes to the class on
        /// display trigger a refresh.
        /// </summary>
        void OnHeroChanged(CreatureType type)
        {
            if (!isActiveAndEnabled || !built) return;
            if (type != CreatureType.None && type != currentClass) return;
            RefreshRows();
            RefreshTopDetail();
        }

        /// <summary>
        /// Values outside Tank..Speed are ignored and leave the previous class and selection as
        /// they were.
        /// </summary>
        public void SetClass(CreatureType type)
        {
            if (type < CreatureType.Tank || type > CreatureType.Speed) return;
            currentClass = type;
            EnsureBuilt();
            // Selection resets to the equipped costume whenever the class is set, even if it is
            // the same class again.
            selectedCostumeNo = GetEquippedCostumeNo();
            RefreshRows();
            RefreshTopDetail();
        }

        /// <summary>
        /// Builds the fifteen rows once: resolves references, hooks the equip button, clones the
        /// template per costume and creates six piece frames with tooltips in each row.
        /// </summary>
        void EnsureBuilt()
        {
            if (built) return;
            Resolve();

            if (btnEquip != null && !equipHooked)
            {
                btnEquip.onClick.AddListener(OnClickEquip);
                equipHooked = true;
            }

            // Without a list container and template no rows are built and built stays false; the
            // equip hook above is already in place.
            if (listContent == null || listItemTemplate == null) return;

            // The template is hidden so it stays as a source for clones; when Resolve took the
            // first child of the list, that child is hidden too.
            listItemTemplate.SetActive(false);

            // Costume 1 has no row; it is reached through the base-appearance button and the equip
            // toggle.
            for (int costumeNo = 2; costumeNo <= 16; costumeNo++)
            {
                // Integer division pairs costumes, e.g. costume 2 gives index 0, costumes 3 and 4
                // give 1, 15 and 16 give 7; the enum value is that index times four.
                int gradeIndex = (costumeNo - 1) / 2;
                ItemGrade gradeEnum = (ItemGrade)(gradeIndex * 4);

                GameObject obj = Instantiate(listItemTemplate, listContent);
                obj.transform.SetParent(listContent, false);
                obj.SetActive(true);

                Row row = new Row
                {
                    costumeNo = costumeNo,
                    gradeIndex = gradeIndex,
                    gradeEnum = gradeEnum,
                    obj = obj,
                    grade = FindTMP(obj.transform, "Grade"),
                    name = FindTMP(obj.transform, "Name"),
                    heroIcon = FindImg(obj.transform, "HeroFrame/HeroIcon"),
                    content = FindTMP(obj.transform, "Content/Text"),
                    ability = FindTMP(obj.transform, "Content/Ability"),
                    pieceIcons = new Image[PiecesPerCostume],
                    pieceMasks = new GameObject[PiecesPerCostume],
                    pieceGearIds = new int[PiecesPerCostume]
                };

                Transform equipped = obj.transform.Find("Equipped");
                row.equippedMark = equipped != null ? equipped.gameObject : null;

                // Rows whose template has no Ability label get a right-aligned copy of the content
                // label next to it.
                if (row.ability == null && row.content != null)
                {
                    GameObject abilityClone = Instantiate(row.content.gameObject, row.content.transform.parent);
                    abilityClone.name = "Ability";
                    row.ability = abilityClone.GetComponent<TextMeshProUGUI>();
                    if (row.ability != null) row.ability.alignment = TextAlignmentOptions.Right;
                }

                if (row.ability != null)
                {
                    row.ability.raycastTarget = false;
                    row.ability.text = "";
                }

                Button bt = obj.GetComponent<Button>();
                if (bt == null) bt = obj.AddComponent<Button>();
                // The loop variable is copied so each row's click handler keeps its own costume
                // number.
                int capturedCostume = costumeNo;
                bt.onClick.AddListener(() => SelectCostume(capturedCostume));

                Transform collectionsRoot = obj.transform.Find("Collections");
                // The piece frame style follows the row's grade index; an out-of-range index
                // leaves the row with no piece frames.
                string prefabPath = gradeIndex >= 0 && gradeIndex < PieceFramePrefabs.Length
                    ? PieceFramePrefabs[gradeIndex]
                    : null;
                GameObject piecePrefab = prefabPath != null
                    ? SingletonObject<ResourceManager>.Instance.GetResource<GameObject>(prefabPath)
                    : null;
                for (int p = 0; p < PiecesPerCostume; p++)
                {
                    // Without a Collections node or frame prefab the piece arrays keep null
                    // entries, which the refresh code checks for.
                    if (collectionsRoot == null || piecePrefab == null) break;
                    GameObject piece = Instantiate(piecePrefab, collectionsRoot);
                    piece.transform.SetParent(collectionsRoot, false);
                    row.pieceIcons[p] = FindImg(piece.transform, "ItemIcon");
                    TextMeshProUGUI gradeLabel = FindTMP(piece.transform, "Grade");
                    if (gradeLabel != null) gradeLabel.text = "";
                    TextMeshProUGUI countLabel = FindTMP(piece.transform, "Count");
                    if (countLabel != null) countLabel.text = "";
                    Transform pieceMask = piece.transform.Find("Mask");
                    if (pieceMask != null)
                    {
                        row.pieceMasks[p] = pieceMask.gameObject;
                        Image maskImage = pieceMask.GetComponent<Image>();
                        if (maskImage != null) maskImage.raycastTarget = false;
                    }
                    // Only the icon receives pointer events, so the tooltip trigger on the piece
                    // reacts through it while the mask overlay passes them on.
                    if (row.pieceIcons[p] != null) row.pieceIcons[p].raycastTarget = true;

                    ItemTooltipTrigger tip = piece.GetComponent<ItemTooltipTrigger>();
                    if (tip == null) tip = piece.AddComponent<ItemTooltipTrigger>();
                    {
                        // Captured copies let the tooltip providers read the row's current gear
                        // ids and grade tier whenever a tooltip opens, after refreshes have filled
                        // them.
                        var capturedRow = row;
                        int pi = p;
                        tip.ignorePartialExit = true;
                        tip.compareProvider = null;
                        tip.gearProvider = () => BuildPieceGear(capturedRow, pi);
                        tip.gearFooterProvider = () => BuildPieceFarmTooltip(capturedRow, pi);
                    }
                    tip.Set(0, ItemType.None, 0, true);
                }

                rows.Add(row);
            }

            built = true;
        }

        /// <summary>
        /// Fills every row from data tables and player storage for the current class: names, icons,
        /// piece masks, progress text, ability bonus and equipped mark.
        /// </summary>
        void RefreshRows()
        {
            if (!built || rows.Count == 0) return;
            CommonData common = SingletonObject<DataGame>.Instance.CommonData;
            PropertyStorage storage = Player.Instance != null ? Player.Instance.Storage : null;
            int equippedCostumeNo = GetEquippedCostumeNo();

            foreach (var row in rows)
            {
                // Creature ids depend on the class, so they are recomputed on every refresh rather
                // than stored at build time.
                row.creatureId = CostumeCreatureId(row.costumeNo);
                int collectionId = GearCollectionIdBase + row.creatureId;
                GearCollectionData collection = common.GetGearCollectionData(collectionId);
                List<int> pieceIds = collection != null ? collection.EquipmentIdList : null;
                // A latched collection counts every piece as collected, whatever the discovery
                // records say.
                bool latched = IsLatched(storage, collectionId);
                CreatureData hero = common.GetCreature(row.creatureId);

                if (row.grade != null)
                {
                    row.grade.text = SingletonObject<DataGame>.Instance.GetItemClassText(row.gradeEnum);
                    row.grade.color = SingletonObject<DataGame>.Instance.GetGradeColor(row.gradeEnum);
                }
                if (row.name != null && hero != null)
                    row.name.text = SingletonObject<DataText>.Instance.GetText(hero.NameAlias);
                if (row.heroIcon != null && hero != null)
                    row.heroIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(HeroAtlas, hero.IconImg);

                int discovered = 0;
                // The collection's grade tier is stored on the row because the piece tooltips need
                // it later.
                int gradeTier = collection != null ? GearDomainRules.CollectionGradeTier(collection.Grade) : 0;
                row.requiredGradeTier = gradeTier;
                int requiredDifficulty = GearDomainRules.CollectionRequiredDifficulty(common, collection);
                for (int p = 0; p < PiecesPerCostume; p++)
                {
                    int gearId = pieceIds != null && p < pieceIds.Count ? pieceIds[p] : 0;
                    GearItemData gear = gearId > 0 ? common.GetGearData(gearId) : null;

                    if (row.pieceGearIds != null) row.pieceGearIds[p] = gearId;
                    if (row.pieceIcons[p] != null && gear != null)
                        row.pieceIcons[p].sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(GearAtlas, gear.IconImg);

                    // A piece counts only if that gear was discovered at this tier, as checked by
                    // storage; a missing gear id of 0 is passed through as is.
                    bool pieceCollected = latched || HasDiscoveredGear(storage, gearId, gradeTier);
                    if (pieceCollected) discovered++;
                    // The mask covers pieces not yet collected.
                    if (row.pieceMasks[p] != null) row.pieceMasks[p].SetActive(!pieceCollected);
                }

                if (row.content != null)
                {
                    string progressText = $"{discovered}/{PiecesPerCostume}";
                    // The requirement suffix appears only when all six pieces are found, the
                    // collection is not latched, and the player's highest unlocked difficulty is
                    // below the one required, e.g. "6/6 · " followed by the difficulty text.
                    if (!latched && discovered == PiecesPerCostume && requiredDifficulty > 0 && Player.Instance != null
                        && Player.Instance.GetMaxUnlockedDifficultyForRules() is int untilUnlocked && untilUnlocked < requiredDifficulty && requiredDifficulty <= DifficultyAliases.Length)
                        progressText += " · " + BuildDifficultyRequirementText(requiredDifficulty);
                    // Latched rows show no progress text at all.
                    row.content.text = latched ? string.Empty : progressText;
                    row.content.color = Color.white;
                    row.content.raycastTarget = false;
                }
                if (row.ability != null)
                {
                    // Only the first ability value is shown; the alias TEXT_ABILITY_ plus the
                    // ability type is looked up, falling back to the type name.
                    if (collection != null && collection.AbilityValueList != null && 0 < collection.AbilityValueList.Count)
                    {
                        string abilityName = GetText("TEXT_ABILITY_" + collection.AbilityType.ToString(), collection.AbilityType.ToString());
                        row.ability.text = $"{abilityName} +{CollectionAbilityFormatter.FormatValue(collection.AbilityType, collection.AbilityValueList[0])}";
                        row.ability.color = latched ? UnlockedColor : DimAbilityColor;
                    }
                    else row.ability.text = "";
                }

                // Costume 1 has no row, so when the base look is equipped no row shows the mark.
                bool isEquipped = row.costumeNo == equippedCostumeNo;
                if (row.equippedMark != null) row.equippedMark.SetActive(isEquipped);
            }
        }

        /// <summary>
        /// Shows the selected costume's hero portrait, name and description, then sets the equip
        /// button's label and whether it can be pressed.
        /// </summary>
        void RefreshTopDetail()
        {
            RefreshRepresentative();
            DataGame dataGame = SingletonObject<DataGame>.Instance;
            if (dataGame == null || dataGame.CommonData == null)
            {
                if (btnEquip != null) btnEquip.interactable = false;
                return;
            }

            // Selection values below 1 are treated as the base costume.
            int m = selectedCostumeNo >= 1 ? selectedCostumeNo : 1;
            int creatureId = CostumeCreatureId(m);

            CreatureData hero = dataGame.CommonData.GetCreature(creatureId);
            if (hero != null)
            {
                if (topHeroIcon != null)
                    topHeroIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(HeroAtlas, hero.IconImg);
                if (topHeroName != null)
                    topHeroName.text = SingletonObject<DataText>.Instance.GetText(hero.NameAlias);
                if (topDesc != null)
                {
                    string descText = SingletonObject<DataText>.Instance.GetText(hero.DescAlias);
                    if (!string.IsNullOrEmpty(hero.OrganizationAlias))
                    {
                        string orgLabel = SingletonObject<DataText>.Instance.GetText("TEXT_ORGANIZATION");
                        // When the hero has an organisation, its label and name go on a line
                        // before the description.
                        descText = $"[{orgLabel}] {SingletonObject<DataText>.Instance.GetText(hero.OrganizationAlias)}\n{descText}";
                    }
                    topDesc.text = descText;
                }
            }

            if (btnEquip == null) return;

            PropertyStorage storage = Player.Instance != null ? Player.Instance.Storage : null;
            int equippedCostumeNo = GetEquippedCostumeNo();
            bool equipped = m == equippedCostumeNo;
            // Costume 1 is always usable; others need their gear collection in storage.
            bool latched = m == 1 || IsLatched(storage, GearCollectionIdBase + creatureId);
            GearCollectionData collection = dataGame.CommonData.GetGearCollectionData(GearCollectionIdBase + creatureId);
            int requiredDifficulty = GearDomainRules.CollectionRequiredDifficulty(dataGame.CommonData, collection);
            // Only evaluated for locked costumes, since the difficulty notice is meaningful only
            // before the collection is latched.
            bool allPiecesFound = !latched && HasAllRequiredPieces(storage, collection);
            bool gateBlocked = allPiecesFound && requiredDifficulty > 0 && Player.Instance != null
                && Player.Instance.GetMaxUnlockedDifficultyForRules() is int unlockedDifficulty && unlockedDifficulty < requiredDifficulty;
            // Locked costumes cannot be equipped; the label check below also disables the button
            // when the base look is already equipped.
            btnEquip.interactable = latched;

            TextMeshProUGUI btnTxt = FindTMP(btnEquip.transform, "Text");
            if (btnTxt != null)
            {
                // Button text cases: locked; equipped base shows an equipped state; equipped
                // non-base shows unequip, since pressing it reverts to the base; otherwise equip.
                string stateAlias = !latched ? "TEXT_GEAR_COLLECTION_LOCKED"
                    : equipped ? (m == 1 ? "TEXT_GEAR_COLLECTION_EQUIPPED" : "TEXT_GEAR_COLLECTION_UNEQUIP")
                    : "TEXT_GEAR_COLLECTION_EQUIP";
                // A difficulty gate replaces the state text with the required difficulty, e.g.
                // difficulty 3 uses the third alias in DifficultyAliases.
                btnTxt.text = gateBlocked ? BuildDifficultyRequirementText(requiredDifficulty) : SingletonObject<DataText>.Instance.GetText(stateAlias);
                if (!latched || (equipped && m == 1)) btnEquip.interactable = false;
            }
        }

        void SelectCostume(int costumeNo)
        {
            selectedCostumeNo = costumeNo;
            RefreshTopDetail();
        }

        /// <summary>
        /// Equips the selected costume, or reverts to costume 1 when the selected one is already
        /// equipped; locked costumes and an unset class are ignored.
        /// </summary>
        void OnClickEquip()
        {
            if (currentClass < CreatureType.Tank || currentClass > CreatureType.Speed || Player.Instance == null) return;

            int m = selectedCostumeNo >= 1 ? selectedCostumeNo : 1;
            int creatureId = CostumeCreatureId(m);
            PropertyStorage storage = Player.Instance.Storage;
            bool latched = m == 1 || IsLatched(storage, GearCollectionIdBase + creatureId);
            if (!latched) return;

            int equippedNow = GetEquippedCostumeNo();
            // Pressing equip on the equipped non-base costume acts as unequip by switching back to
            // the base creature id.
            if (m == equippedNow && m != 1)
                Player.Instance.ChangeHero(currentClass, CostumeCreatureId(1));
            else
                Player.Instance.ChangeHero(currentClass, creatureId);

            // Refreshes at once after ChangeHero so the marks and the button change even before
            // any hero event arrives.
            RefreshRows();
            RefreshTopDetail();
        }

        /// <summary>
        /// Class value minus one times 100 plus the costume number, e.g. class value 2 and costume
        /// 5 give creature id 105.
        /// </summary>
        int CostumeCreatureId(int costumeNo)
        {
            return ((int)currentClass - 1) * 100 + costumeNo;
        }

        /// <summary>
        /// Inverse of CostumeCreatureId for the equipped hero; with no player, storage or equipped
        /// hero it returns 1.
        /// </summary>
        int GetEquippedCostumeNo()
        {
            PropertyStorage storage = Player.Instance != null ? Player.Instance.Storage : null;
            if (storage == null) return 1;
            HeroStatusProperty equippedHero = storage.GetEquippedHero(currentClass);
            if (equippedHero == null) return 1;
            // A result below 1 is clamped to the base costume, e.g. class value 2 with equipped id
            // 103 gives 3, and id 99 gives 1.
            int no = equippedHero.DataId - ((int)currentClass - 1) * 100;
            return no >= 1 ? no : 1;
        }

        /// <summary>
        /// A collection is latched once storage returns an entry for its id; with no storage
        /// nothing is latched.
        /// </summary>
        static bool IsLatched(PropertyStorage storage, int collectionId)
        {
            return storage != null && storage.GetGearCollection(collectionId) != null;
        }

        static bool HasDiscoveredGear(PropertyStorage storage, int gearId, int gradeTier)
        {
            return storage != null && storage.HasDiscoveredGear(gearId, gradeTier);
        }
        /// <summary>
        /// True only when the collection lists exactly six gear ids, its grade tier is within 1 to
        /// 8 and every piece was discovered at that tier.
        /// </summary>
        static bool HasAllRequiredPieces(PropertyStorage storage, GearCollectionData collection)
        {
            if (collection == null || collection.EquipmentIdList == null || collection.EquipmentIdList.Count != PiecesPerCostume)
                return false;
            int gradeTier = GearDomainRules.CollectionGradeTier(collection.Grade);
            if (gradeTier < 1 || gradeTier > 8) return false;
            for (int i = 0; i < collection.EquipmentIdList.Count; i++)
                if (!HasDiscoveredGear(storage, collection.EquipmentIdList[i], gradeTier)) return false;
            return true;
        }

        /// <summary>
        /// Builds the requirement label for difficulty 1 to 5; other values give the locked text,
        /// and without DataText an English fallback is used.
        /// </summary>
        static string BuildDifficultyRequirementText(int difficulty)
        {
            if (difficulty < 1 || difficulty > DifficultyAliases.Length)
                return GetText("TEXT_GEAR_COLLECTION_LOCKED", "Locked");
            string name = GetText(DifficultyAliases[difficulty - 1], difficulty.ToString());
            return SingletonObject<DataText>.Instance != null
                ? SingletonObject<DataText>.Instance.GetTextValue("TEXT_GEAR_COLLECTION_REQUIRES_DIFFICULTY", name)
                : "Requires " + name;
        }
        /// <summary>
        /// Gear shown in a piece tooltip: the player's own copy at the collection's tier if there
        /// is one, otherwise a preview built from the data tables.
        /// </summary>
        GearInstanceProperty BuildPieceGear(Row row, int pieceIndex)
        {
            if (row == null) return null;
            if (row.pieceGearIds == null || pieceIndex < 0 || pieceIndex >= row.pieceGearIds.Length) return null;
            int gearId = row.pieceGearIds[pieceIndex];
            if (gearId <= 0) return null;

            CommonData common = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            GearItemData gearData = common != null ? common.GetGearData(gearId) : null;
            if (gearData == null) return null;

            PropertyStorage storage = Player.Instance != null ? Player.Instance.Storage : null;
            List<GearInstanceProperty> inventory = storage != null ? storage.GetGearInventory() : null;
            int gradeTier = row.requiredGradeTier;
            // The tier comes from the last RefreshRows; before any refresh it is 0 and no tooltip
            // gear is produced.
            if (gradeTier < 1 || gradeTier > 8)
                return null;

            // Matches on both gear id and exact tier, so a copy at a different tier is not used.
            GearInstanceProperty concrete = inventory != null
                ? System.Linq.Enumerable.FirstOrDefault(inventory, g => g.GearId == gearId && g.GradeTier == gradeTier)
                : null;
            if (concrete != null)
                return concrete;

            GearGradeProfileData profile = common.GetGearGradeProfile(gearData.SlotType, gearData.CreatureType, gradeTier);
            if (profile == null) return null;

            // The preview has instance id 0, the base stat at the grade profile's minimum, the
            // gear's native level and no equipped creature.
            return new GearInstanceProperty
            {
                InstanceId = 0,
                GearId = gearId,
                SlotType = gearData.SlotType,
                CreatureType = gearData.CreatureType,
                BaseStat = gearData.BaseStat,
                BaseStatValue = profile.BaseMin,
                Level = gearData.NativeLevel,
                GradeTier = gradeTier,
                EquippedCreatureType = GameStruct.CreatureType.None
            };
        }

        /// <summary>
        /// Footer for a piece tooltip, listing where the piece can be farmed; returns null for an
        /// invalid index so no footer is shown.
        /// </summary>
        string BuildPieceFarmTooltip(Row row, int pieceIndex)
        {
            if (row == null || row.pieceGearIds == null || pieceIndex < 0 || pieceIndex >= row.pieceGearIds.Length)
                return null;
            CommonData common = SingletonObject<DataGame>.Instance != null ? SingletonObject<DataGame>.Instance.CommonData : null;
            return BuildFarmTooltip(common, row.pieceGearIds[pieceIndex], row.requiredGradeTier);
        }

        /// <summary>
        /// Lists the stage ranges where this gear can drop at or above the given tier, followed by
        /// notes, or returns null if none qualify.
        /// </summary>
        static string BuildFarmTooltip(CommonData commonData, int gearId, int gradeTier)
        {
            GearItemData gear = commonData != null ? commonData.GetGearData(gearId) : null;
            // Gear with no native level, or a tier below the slot's minimum, gets no farming hint.
            if (gear == null || gear.NativeLevel <= 0 || gradeTier < GearDomainRules.MinGradeTierForSlot(gear.SlotType)) return null;
            int difficulty = GearDomainRules.DifficultyOfNativeLevel(gear.NativeLevel);
            GearDomainRules.NativeLevelRangeForDifficulty(difficulty, out int minLevel, out int maxLevel);
            List<string> lines = new List<string>();
            // Each tier from the required one up to 8 is tried, since a higher grade of the same
            // gear also counts for the collection.
            for (int selectableTier = gradeTier; selectableTier <= 8; selectableTier++)
            {
                if (!GearDomainRules.IsGradeAllowedForDifficulty(difficulty, selectableTier)) continue;
                List<GearItemData> candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(GearDomainRules.GetCandidates(commonData, null, minLevel, maxLevel, selectableTier),
                    g => g.SlotType == gear.SlotType && g.CreatureType == gear.CreatureType));
                // Skips tiers where the gear is not among the drop candidates of its own slot and
                // creature type in that level range.
                if (!System.Linq.Enumerable.Any(candidates, g => g.Id == gearId)) continue;
                // Difficulty 5 is split into five bands of 8 stages, the others into four bands of
                // 10, so samples are 1, 11, 21, 31 or 1, 9, 17, 25, 33.
                int tierCount = difficulty == 5 ? 5 : 4, tierWidth = difficulty == 5 ? 8 : 10;
                int bestStart = 0, bestEnd = 0;
                for (int i = 0; i < tierCount; i++)
                {
                    int sample = i * tierWidth + 1, anchor = GearDomainRules.GetGearTargetLevel(sample, difficulty);
                    int distance = System.Math.Abs(gear.NativeLevel - anchor);
                    // A band qualifies when no candidate is strictly closer to the band's target
                    // level than this gear; the gear itself ties and does not disqualify.
                    if (System.Linq.Enumerable.Any(candidates, g => System.Math.Abs(g.NativeLevel - anchor) < distance)) continue;
                    // The range runs from the first qualifying band to the end of the last one,
                    // e.g. bands 1 and 3 of width 10 give stages 1 to 30 even if band 2 did not
                    // qualify.
                    if (bestStart == 0) bestStart = sample;
                    bestEnd = sample + tierWidth - 1;
                }
                if (bestStart != 0)
                {
                    string line = $"{GetText(DifficultyAliases[difficulty - 1], difficulty.ToString())} {LeagueStage.GetDisplay(bestStart)} ~ {LeagueStage.GetDisplay(bestEnd)}";
                    // Several tiers often produce the same range, so duplicate lines are dropped.
                    if (!lines.Contains(line)) lines.Add(line);
                }
            }
            if (lines.Count == 0) return null;
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(GetText("TEXT_COLLECTION_FARM_HEADER", "획득처")).Append('\n').Append(string.Join("\n", lines));
            // Accessory slots get an extra drop-source note; every footer ends with the note that
            // a same or higher grade also counts.
            if (GearDomainRules.IsAccessorySlot(gear.SlotType))
                builder.Append('\n').Append(GetText("TEXT_COLLECTION_ACC_NOTE", "장신구는 스테이지·액트 보스 상자에서만 드롭됩니다"));
            builder.Append('\n').Append(GetText("TEXT_COLLECTION_GRADE_OR_HIGHER_NOTE", "같은 장비를 표시된 등급 이상으로 획득하면 수집으로 인정됩니다."));
            return builder.ToString();
        }

        static TextMeshProUGUI FindTMP(Transform root, string path)
        {
            Transform t = root.Find(path);
            return t != null ? t.GetComponent<TextMeshProUGUI>() : null;
        }

        static Image FindImg(Transform root, string path)
        {
            Transform t = root.Find(path);
            return t != null ? t.GetComponent<Image>() : null;
        }
        /// <summary>
        /// Localised text with a fallback used when DataText is missing, returns empty, or returns
        /// the alias itself unchanged.
        /// </summary>
        static string GetText(string alias, string fallback)
        {
            DataText dataText = SingletonObject<DataText>.Instance;
            if (dataText == null) return fallback;

            string value = dataText.GetText(alias);
            if (string.IsNullOrEmpty(value) || value == alias)
                return fallback;

            return value;
        }

        /// <summary>
        /// Fills any unset serialized reference by searching fixed child paths under this panel;
        /// references set in the inspector are kept.
        /// </summary>
        void Resolve()
        {
            if (listContent == null)
            {
                Transform t = transform.Find("ScrollRect/Content");
                if (t != null) listContent = t;
            }
            if (listItemTemplate == null && listContent != null)
            {
                // The template is looked up by name first, then taken to be the list's first
                // child.
                Transform t = listContent.Find("GearCollectionListItem_1");
                if (t == null && listContent.childCount > 0) t = listContent.GetChild(0);
                if (t != null) listItemTemplate = t.gameObject;
            }
            if (topHeroIcon == null) topHeroIcon = FindImg(transform, "LeftSide/HeroIcon");
            if (topHeroName == null) topHeroName = FindTMP(transform, "LeftSide/HeroName");
            if (topDesc == null) topDesc = FindTMP(transform, "RightSide/Desc");
            if (btnEquip == null)
            {
                Transform t = transform.Find("RightSide/Button_Equip");
                if (t != null) btnEquip = t.GetComponent<Button>();
            }
        }

        /// <summary>
        /// Cached per-row references and ids; creature id, required tier and piece gear ids are
        /// rewritten on each RefreshRows, the UI references are set once at build time.
        /// </summary>
        private class Row
        {
            public int costumeNo;
            public int creatureId;
            public int gradeIndex;
            public int requiredGradeTier;
            public ItemGrade gradeEnum;
            public GameObject obj;
            public TextMeshProUGUI grade;
            public TextMeshProUGUI name;
            public Image heroIcon;
            public TextMeshProUGUI content;
            public TextMeshProUGUI ability;
            public Image[] pieceIcons;
            public GameObject[] pieceMasks;
            public int[] pieceGearIds;
            public GameObject equippedMark;
        }
    }
}
