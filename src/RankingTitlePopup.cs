/*
 * Shows a fixed grid of 15 titles, loads the player's title state from ApiClient and lets the
 * player focus a row, then equip or unequip it. Awake checks every scene binding and wires the
 * buttons. OnEnable fills the static names, conditions and icons, then Reload fetches the state
 * asynchronously. Focus, RefreshRows and ApplyFocusedTitle share the fetched state, and each does
 * nothing while it is null. requestSequence and the captured session generation let each callback
 * drop answers from an older request, a closed popup or a previous session.
 */
using System;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TordeTec
{
    public sealed class RankingTitlePopup : MonoBehaviour
    {
        public TextMeshProUGUI titleText;
        public Button closeButton;
        public Button equipButton;
        public TextMeshProUGUI statusText;
        public Button[] rowButtons;
        public Image[] badgeImages;
        public TextMeshProUGUI[] nameTexts;
        public TextMeshProUGUI[] conditionTexts;
        public TextMeshProUGUI[] stateTexts;

        /// <summary>
        /// Null while loading or after a failed load, so row taps and the equip button are ignored
        /// until a valid state arrives.
        /// </summary>
        private PlayerTitleStateDto state;
        /// <summary>
        /// Title ids start at 1 and map to row index id - 1, so title 1 uses row 0.
        /// </summary>
        private int focusedTitleId = 1;
        /// <summary>
        /// Each new request and OnDisable bump this value, and a callback goes ahead only if the
        /// value it captured is still current.
        /// </summary>
        private int requestSequence;
        private TextMeshProUGUI equipButtonText;
        /// <summary>
        /// Set once in Awake. When false, the component is disabled and OnEnable returns early.
        /// </summary>
        private bool bindingsValid;

        /// <summary>
        /// Raised with the selected id after every successful equip, even if the popup has since
        /// closed.
        /// </summary>
        public event Action<int> TitleChanged;

        private void Awake()
        {
            equipButtonText = equipButton != null ? equipButton.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            bindingsValid = titleText != null
                && closeButton != null
                && equipButton != null
                && equipButtonText != null
                && statusText != null
                && AllBound(rowButtons)
                && AllBound(badgeImages)
                && AllBound(nameTexts)
                && AllBound(conditionTexts)
                && AllBound(stateTexts);
            // A missing binding, or an array without exactly 15 entries, stops setup here so later
            // code can index every array without null checks.
            if (!bindingsValid)
            {
                Debug.LogError("RankingTitlePopup requires all 15 scene-authored title bindings.", this);
                enabled = false;
                return;
            }

            closeButton.onClick.AddListener(() => Hide());
            equipButton.onClick.AddListener(ApplyFocusedTitle);
            for (int i = 0; i < 15; i++)
            {
                // Copied on each iteration so each listener keeps its own id, 1 through 15,
                // instead of sharing the loop variable.
                int titleId = i + 1;
                rowButtons[i].onClick.AddListener(() => Focus(titleId));
            }
        }

        private void OnEnable()
        {
            if (!bindingsValid)
                return;
            titleText.text = GameLogUI.L("TEXT_TITLE");
            PopulateStaticRows();
            Reload();
        }

        private void OnDisable()
        {
            // Invalidates any request in flight, so a load that returns after the popup closes is
            // dropped.
            requestSequence++;
        }

        public void Hide(bool force = false)
        {
            gameObject.SetActive(false);
        }

        private void PopulateStaticRows()
        {
            for (int i = 0; i < 15; i++)
            {
                int titleId = i + 1;
                nameTexts[i].text = GameLogUI.L(TitleRules.NameAlias(titleId));
                conditionTexts[i].text = GameLogUI.L(TitleRules.ConditionAlias(titleId));
                badgeImages[i].sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Icon", TitleRules.IconName(titleId));
                badgeImages[i].preserveAspect = true;
            }
        }

        private void Reload()
        {
            // Clearing state first makes row taps and equip no-ops until the new response is
            // applied.
            state = null;
            SetBusy(GameLogUI.L("TEXT_TITLE_LOADING"));
            var api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(api.SessionGeneration))
            {
                SetBusy(GameLogUI.L("TEXT_TITLE_LOAD_FAILED"));
                return;
            }
            long session = api.SessionGeneration;
            int sequence = ++requestSequence;
            api.StartCoroutine(api.GetPlayerTitles(result =>
            {
                // this == null uses Unity's overloaded check, which is true once the component has
                // been destroyed.
                if (this == null || !isActiveAndEnabled || sequence != requestSequence
                    || !api.IsCurrentSession(session))
                    return;
                if (result == null || !result.Ok || result.Data == null || !result.Data.IsValid())
                {
                    SetBusy(GameLogUI.L("TEXT_TITLE_LOAD_FAILED"));
                    return;
                }
                state = result.Data;
                // A selected id of 0 means nothing is equipped, so focus falls back to title 1. A
                // selected id of 7 focuses title 7.
                focusedTitleId = state.SelectedTitleId != 0
                    ? state.SelectedTitleId : 1;
                RefreshRows();
            }, session));
        }

        private void SetBusy(string message)
        {
            statusText.text = message;
            equipButton.interactable = false;
            // Disables every row and the equip button; only RefreshRows turns them back on.
            for (int i = 0; i < 15; i++)
                rowButtons[i].interactable = false;
        }

        private void Focus(int titleId)
        {
            if (state == null || !TitleRules.IsValid(titleId, false))
                return;
            focusedTitleId = titleId;
            RefreshRows();
        }

        private void RefreshRows()
        {
            if (state == null)
                return;
            statusText.text = string.Empty;
            // Treats entry i of state.Titles as title i + 1, the same ordering the focused lookup
            // below relies on.
            for (int i = 0; i < state.Titles.Length; i++)
            {
                PlayerTitleEntryDto title = state.Titles[i];
                bool equipped = state.SelectedTitleId == title.TitleId;
                bool focused = focusedTitleId == title.TitleId;
                rowButtons[i].interactable = true;
                // Locked titles get a dim grey tint at 75% alpha, while acquired ones show the
                // sprite untinted.
                badgeImages[i].color = title.Acquired ? Color.white : new Color(0.32f, 0.32f, 0.35f, 0.75f);
                // Precedence is equipped, then locked, then the focus marker. An acquired title
                // that is neither equipped nor focused shows nothing.
                stateTexts[i].text = equipped ? GameLogUI.L("TEXT_TITLE_EQUIPPED")
                    : (!title.Acquired ? GameLogUI.L("TEXT_TITLE_LOCKED") : (focused ? "▶" : string.Empty));
            }
            PlayerTitleEntryDto focusedTitle = state.Titles[focusedTitleId - 1];
            bool isEquipped = state.SelectedTitleId == focusedTitleId;
            // Only an acquired focused title can be equipped. The label reads unequip when the
            // focused title is the selected one.
            equipButton.interactable = focusedTitle.Acquired;
            equipButtonText.text = GameLogUI.L(isEquipped ? "TEXT_TITLE_UNEQUIP" : "TEXT_TITLE_EQUIP");
        }

        private void ApplyFocusedTitle()
        {
            if (state == null || !TitleRules.IsValid(focusedTitleId, false)
                || !state.Titles[focusedTitleId - 1].Acquired)
                return;
            // Pressing the button on the equipped title requests id 0, which unequips. With title
            // 4 equipped and focused the request is 0, and with title 9 focused it is 9.
            int requested = state.SelectedTitleId == focusedTitleId
                ? 0 : focusedTitleId;
            SetBusy(GameLogUI.L("TEXT_TITLE_SAVING"));
            var api = ApiClient.Instance;
            if (api == null || !api.IsCurrentSession(api.SessionGeneration))
            {
                SetBusy(GameLogUI.L("TEXT_TITLE_SAVE_FAILED"));
                return;
            }
            long session = api.SessionGeneration;
            int sequence = ++requestSequence;
            api.StartCoroutine(api.EquipPlayerTitle(requested, ApiClient.NewRequestId(), result =>
            {
                // This callback does not check activity or sequence, so CompleteEquip can still
                // report a saved title after the popup closes.
                if (this == null || !api.IsCurrentSession(session))
                    return;
                CompleteEquip(sequence, result);
            }, session));
        }

        private void CompleteEquip(int sequence, ApiResult<EquipTitleResponseDto> result)
        {
            bool ok = result != null && result.Ok && result.Data != null
                && TitleRules.IsValid(result.Data.SelectedTitleId, true);
            // TitleChanged fires before the staleness check, so listeners learn of a saved title
            // even when this popup no longer shows it.
            if (ok)
                TitleChanged?.Invoke(result.Data.SelectedTitleId);
            if (!isActiveAndEnabled || sequence != requestSequence)
                return;
            if (!ok)
            {
                // RefreshRows re-enables the buttons SetBusy disabled and clears the status text,
                // so the failure message has to be written after it.
                RefreshRows();
                statusText.text = GameLogUI.L("TEXT_TITLE_SAVE_FAILED");
                return;
            }
            // On success the local state is patched rather than reloaded.
            state.SelectedTitleId = result.Data.SelectedTitleId;
            RefreshRows();
        }

        /// <summary>
        /// Requires exactly 15 entries, none of them null. Unity's null check also catches
        /// destroyed objects.
        /// </summary>
        private static bool AllBound<T>(T[] values) where T : UnityEngine.Object
        {
            if (values == null || values.Length != 15)
                return false;
            for (int i = 0; i < values.Length; i++)
                if (values[i] == null) return false;
            return true;
        }
    }
}
