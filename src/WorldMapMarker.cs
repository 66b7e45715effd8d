/*
 * Carries one stage marker's act and region for a world-map popup, switches its lock, current and
 * boss child objects, and forwards pointer hover and click events to the owning popup. The popup
 * calls Bind first to set the owner, the position and any icon slots left empty in the Editor,
 * then calls SetState to show lock and current status. Until Bind runs, pointer events are ignored
 * because the owner is null.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TordeTec
{
    /// <summary>
    /// 지도 좌표에 놓이는 Stage 마커의 데이터·상호작용 캐리어
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class WorldMapMarker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        // Editor에서 자식 GameObject(LockIcon/CurrentMark/Boss)를 SerializeField로 직접 연결하면
        // sibling ordering/null에 무관하게 안정적으로 참조된다.
        [SerializeField]private GameObject lockIcon;
        [SerializeField]private GameObject currentMark;
        [SerializeField]private GameObject bossMark;

        WorldMapPopup _owner;
        int _act;
        int _region;

        public int Act    { get { return _act; } }   // 1~3
        public int Region { get { return _region; } } // 1~10 (10 = 보스)
        /// <summary>
        /// Numbers stages across acts in steps of ten: act 2, region 3 gives (2-1)*10+3 = 13.
        /// </summary>
        public int GlobalStage { get { return ((_act - 1) * 10) + _region; } }

        /// <summary>
        /// Editor에서 직접 연결되지 않은 슬롯은 자식 이름으로 fallback 탐색한다.
        /// </summary>
        public void Bind(WorldMapPopup owner, int act, int region, GameObject foundLock, GameObject foundCurrent, GameObject foundBoss)
        {
            _owner  = owner;
            _act    = act;
            _region = region;

            // Editor-assigned references win; the found objects fill only slots that are still
            // null.
            if ((null == lockIcon))    { lockIcon    = foundLock; }
            if ((null == currentMark)) { currentMark = foundCurrent; }
            if ((null == bossMark))    { bossMark    = foundBoss; }

            // The boss mark is shown only for region 10 and hidden for every other region.
            if ((null != bossMark)) { bossMark.SetActive(10 == region); }
        }

        public void SetState(bool locked, bool current)
        {
            if ((null != lockIcon))    { lockIcon.SetActive(locked); }
            if ((null != currentMark)) { currentMark.SetActive(current); }
        }

        public void OnPointerEnter(PointerEventData e) { if ((null != _owner)) { _owner.OnMarkerHover(this, true); } }
        public void OnPointerExit (PointerEventData e) { if ((null != _owner)) { _owner.OnMarkerHover(this, false); } }
        public void OnPointerClick(PointerEventData e) { if ((null != _owner)) { _owner.OnMarkerClick(this); } }
    } // class WorldMapMarker
} // namespace TordeTec
