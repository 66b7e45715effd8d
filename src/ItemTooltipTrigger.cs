/*
 * Shows the shared ItemTooltip for a UI element once the pointer has stayed over it for a short
 * delay. Content is bound in one of three ways: Set binds an item or a gear instance, SetSkill
 * binds a skill, and gearProvider, when assigned, overrides both; SetCellState adds stack and lock
 * info. Pointer enter stamps the time, Update waits out the delay and shows the tooltip once per
 * entry, and exit or disable hides it. The shared _shown flag links these: any binding change
 * while shown clears it, so Update redraws with the new content.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using GameStruct;

namespace TordeTec
{
    /// <summary>
    /// アイテムUIへ置いて、ホバーで<see cref="ItemTooltip"/>を出すだけのリレー。
    /// ギア・アイテム・スキルを表示する。<see cref="Set"/>で毎行バインドし直し、無効時はそもそも反応しない。
    /// </summary>
    [DisallowMultipleComponent]
    public class ItemTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Seconds of unscaled time before showing; entering at t=5.00 with 0.1 shows on the first
        /// Update at or after t=5.10.
        /// </summary>
        [SerializeField] private float delay = 0.1f;

        // ホバー入場時に呼ばれる（無効時も呼ばれる）。
        public Action onPointerEnter;

        /// <summary>
        /// The bound item content, which Update reads only when gearProvider is unset and skill
        /// mode is off.
        /// </summary>
        private long _instanceId;
        private GameStruct.ItemType _itemType;
        private int _itemId;
        private bool _active;
        private bool _shown;       // 入場中に表示済みか（1入場1回）
        private float _enterTime;  // 入場時刻（unscaledTime）
        /// <summary>
        /// True between an active enter and an exit; with ignorePartialExit it also blocks repeated
        /// enters.
        /// </summary>
        private bool _inside;

        /// <summary>表示するgear本体を遅延解決する。設定時はSetの内容より優先される。</summary>
        public Func<GearInstanceProperty> gearProvider;

        /// <summary>差分表示の比較基準となるgear。</summary>
        public Func<GearInstanceProperty> compareProvider;

        /// <summary>gearツールチップ末尾に添える文言。</summary>
        public Func<string> gearFooterProvider;

        /// <summary>
        /// When set, exits that are not full and the enters that follow them are ignored, so the
        /// delay timer is not restarted.
        /// </summary>
        public bool ignorePartialExit;

        /// <summary>
        /// Passed to ShowGear only on the gearProvider path.
        /// </summary>
        public bool readOnlyGear;

        private bool _skillMode;
        private GameStruct.CreatureType _skillClass;
        private int _skillGroupId;

        /// <summary>
        /// Used only by ShowItem: 3 unlocked units passes true for the fourth argument, while 1
        /// unit or a locked cell passes false.
        /// </summary>
        private long _cellUnits;
        private bool _cellLocked;

        public void SetCellState(long units, bool locked)
        {
            bool changed = _cellUnits != units || _cellLocked != locked;
            _cellUnits = units;
            _cellLocked = locked;
            if (_shown && changed)
                _shown = false; // 変化後の状態で出し直す
        }

        public void Set(long instanceId, GameStruct.ItemType itemType, int itemId, bool active)
        {
            // Including _skillMode makes a switch from skill to item count as a change even when
            // the ids match.
            bool changed = instanceId != _instanceId || itemType != _itemType || itemId != _itemId
                           || active != _active || _skillMode;
            _skillMode = false;

            _instanceId = instanceId;
            _itemType = itemType;
            _itemId = itemId;
            _active = active;

            if (_shown && changed)
            {
                // Update does nothing while inactive, so the old tooltip must be hidden here;
                // while active, Update redraws over it.
                if (!_active) HideTooltip();
                _shown = false; // 中身が変わったのに旧内容がホバーで出るのを防ぐ
            }
        }

        public void SetSkill(GameStruct.CreatureType klass, int groupId, bool active)
        {
            bool changed = !_skillMode || klass != _skillClass || groupId != _skillGroupId || active != _active;
            _skillMode = true;
            _skillClass = klass;
            _skillGroupId = groupId;
            // Item fields are neutralised; Update checks _skillMode first, so they are not
            // displayed.
            _instanceId = 0;
            _itemType = GameStruct.ItemType.Gear;
            _itemId = 0;
            _active = active;

            if (_shown && changed)
            {
                if (!_active) HideTooltip();
                _shown = false;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A re-entry while still inside is dropped entirely, including the onPointerEnter
            // callback.
            if (ignorePartialExit && _inside)
                return;

            onPointerEnter?.Invoke();
            // _inside stays false here, so an inactive trigger never shows.
            if (!_active)
                return;

            _inside = true;
            // Each entry restarts the delay and allows one new show.
            _shown = false;
            _enterTime = Time.unscaledTime;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // A null eventData counts as a full exit.
            if (ignorePartialExit && eventData != null && !eventData.fullyExited)
                return;

            _inside = false;
            _shown = false;
            HideTooltip();
        }

        private void Update()
        {
            if (!_inside || _shown || !_active)
                return;

            if (Time.unscaledTime - _enterTime < delay)
                return;

            ItemTooltip.Ensure();

            if (ItemTooltip.Instance == null)
            {
                // Marking shown stops Update from calling Ensure every frame.
                _shown = true; // 生成できなければ1入場内では再試行しない
                return;
            }

            RectTransform anchorRect = transform as RectTransform;

            // A null gear from the provider shows nothing, but _shown still blocks retries for
            // this entry.
            if (gearProvider != null)
            {
                GearInstanceProperty gear = gearProvider();
                if (gear != null)
                {
                    GearInstanceProperty cmp = compareProvider != null ? compareProvider() : null;
                    ItemTooltip.Instance.ShowGear(gear, anchorRect, cmp, false, 0d, gearFooterProvider?.Invoke(), false, readOnlyGear);
                }
                _shown = true;
                return;
            }

            if (_skillMode)
                ItemTooltip.Instance.ShowSkill(_skillClass, _skillGroupId, anchorRect);
            else if (_itemType == GameStruct.ItemType.Gear || _instanceId > 0)
            {
                PropertyStorage st = SingletonObject<Player>.Instance != null
                    ? SingletonObject<Player>.Instance.Storage : null;
                GearInstanceProperty gear = st != null && _instanceId > 0 ? st.GetGearInstance(_instanceId) : null;
                if (gear != null)
                {
                    GearInstanceProperty cmp = compareProvider != null ? compareProvider() : null;
                    ItemTooltip.Instance.ShowGear(gear, anchorRect, cmp);
                }
            }
            else
                ItemTooltip.Instance.ShowItem(_itemType, _itemId, anchorRect,
                    _cellUnits >= 2 && !_cellLocked,
                    false, _cellLocked);

            _shown = true;
        }

        private void HideTooltip()
        {
            if (ItemTooltip.Instance != null)
                ItemTooltip.Instance.Hide();
        }

        private void OnDisable()
        {
            // Clearing state means a re-enabled trigger waits for a fresh enter rather than
            // showing stale content.
            _inside = false;
            _shown = false;
            HideTooltip();
        }
    }
}
