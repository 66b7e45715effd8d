/*
 * Plays a timed promotion banner from one rating to another, each mapped to its league data. Each
 * league id is shown at most once per component lifetime: a repeat id hides the popup at once. A
 * DOTween sequence shows the banner instantly and fades it out over 0.3 s starting at 1.8 s. At
 * 2.1 s it deactivates the object. If the broader League value changed, the title and the new map
 * are also shown, with a larger fanfare and an effect on the title frame; otherwise only the icon
 * gets the effect.
 */
using GameStruct;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Spine.Unity;
using Spine;
using DarkTonic.MasterAudio;

namespace TordeTec
{
    public class LeaguePromotionPopup : MonoBehaviour
    {
        public GameObject titleFrame;
        public TextMeshProUGUI title;
        public Image prevLeagueIcon;
        public Image currentLeagueIcon;
        public TextMeshProUGUI prevLeagueName;
        public TextMeshProUGUI currentLeagueName;        
        public GameObject mapFrame;
        public Image mapImage;
        public TextMeshProUGUI mapName;

        /// <summary>
        /// Ids of leagues already announced. It is kept across SetData calls, which is what
        /// suppresses repeats.
        /// </summary>
        List<int> _leagueIdList;

        DG.Tweening.Sequence _seq;
        void Awake()
        {                        
            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_LEAGUE_PROMOTION");
            _leagueIdList = new List<int>();
        }

        public void SetData(int prevRating, int currentRating)
        {
            LeagueData prevLeaugeData = SingletonObject<DataGame>.Instance.CommonData.GetLeague(prevRating);
            LeagueData currentLeaugeData = SingletonObject<DataGame>.Instance.CommonData.GetLeague(currentRating);

            foreach (var leagueId in _leagueIdList)
            {
                // A repeat promotion returns before the sequence is created, so nothing animates.
                if (leagueId == currentLeaugeData.DataId)
                {
                    gameObject.SetActive(false);
                    return;
                }
            }                
            _leagueIdList.Add(currentLeaugeData.DataId);

            _seq = DOTween.Sequence();
            _seq.Append(gameObject.GetComponent<CanvasGroup>().DOFade(1, 0f));            
            _seq.AppendInterval(1.4f);
            // Inserted at an absolute 1.8 s rather than appended, so the fade ends at 2.1 s and
            // the callback appended after it runs at 2.1 s. This matches the 2.1 s effect
            // lifetimes below.
            _seq.Insert(1.8f, gameObject.GetComponent<CanvasGroup>().DOFade(0, 0.3f));
            _seq.AppendCallback(() => {
                gameObject.SetActive(false);                
            });

            // Compares the League value, not DataId, so a change of DataId within the same League
            // takes the smaller branch.
            if(prevLeaugeData.League != currentLeaugeData.League)
            {
                titleFrame.SetActive(true);
                mapFrame.SetActive(true);
                
                SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(titleFrame, "UIEffect/MagicCircleBlastYellow", 2.1f, Vector3.zero, 1f);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_FANFARE_2");
            }                
            else
            {
                titleFrame.SetActive(false);
                mapFrame.SetActive(false);
                SingletonObject<DataGame>.Instance.CreateEffectFromObjectPool(currentLeagueIcon.gameObject, "UIEffect/MagicCircleBlastYellow", 2.1f, Vector3.zero, 1f);
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_FANFARE");
            }
                

            prevLeagueIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_LeagueIcon", prevLeaugeData.IconImg);
            currentLeagueIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_LeagueIcon", currentLeaugeData.IconImg);
            
            prevLeagueName.text = SingletonObject<DataGame>.Instance.GetLeagueName(prevLeaugeData.DataId);
            currentLeagueName.text = SingletonObject<DataGame>.Instance.GetLeagueName(currentLeaugeData.DataId);

            // The map shown is the one belonging to the new league, even when mapFrame is hidden.
            var mapData = SingletonObject<DataGame>.Instance.CommonData.GetMapData(currentLeaugeData.MapId);
            mapImage.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas(mapData.SimpleAtlasName, mapData.SimpleMapImage);
            mapName.text = SingletonObject<DataText>.Instance.GetText(mapData.NameAlias);
        }

        private void OnDisable()
        {
            // Kills the sequence without completing it, which also stops the deactivation
            // callback; this happens only while DOTween.instance exists.
            if(null != DOTween.instance)
                _seq?.Kill(false);
        }
    }
}
