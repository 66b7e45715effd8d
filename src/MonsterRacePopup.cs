/*
 * Animates a three-monster race and rewards the player according to the rank of their chosen
 * monster. ReadyToRace loads the map and monster sprites, resets positions, and builds one
 * RaceInfo per monster with any map bonus. It then plays the start text and shake tweens and
 * starts a coroutine that sets _gameStart after a delay. FixedUpdate moves each monster by its
 * speed, scaled by map bonus and random mental breakdowns, until one reaches the finish line.
 * finishRace then ranks the monsters by position, finds the chosen monster's rank and shows the
 * reward, which getReward grants on confirm.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using DG.Tweening;
using TMPro;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class MonsterRacePopup : PopupBase
    {
        /// <summary>
        /// Per-monster race state. FixedUpdate counts the two time fields down in seconds, and
        /// mapBonus is a percentage.
        /// </summary>
        public class RaceInfo
        {
            public GameStruct.MonsterRaceData data;
            // 맵보너스..
            public float mapBonus = 0.0f;
            // 멘탈붕괴 시간..
            public float mentalBreakdownTime = 0.0f;
            // 멘탈붕괴 무적타임..
            public float mentalInvincibleTime = 0.0f;
            // 이동한 구간..
            public float distance = 0.0f;
        }

        public Image mapImg = null;

        public GameObject startText = null;
        public Image[] monsters = null;
        public GameObject[] monstersMentalBreakdowns = null;

        public TextMeshProUGUI[] monsterRankTexts = null;
        public Image[] monsterRankImgs = null;

        public GameObject resultFrame = null;

        public TextMeshProUGUI rewardValue = null;
        public Button confirmBtn = null;

        /// <summary>
        /// Until finishRace sorts it by distance, index i matches monsters[i]; after the sort,
        /// index i is rank i. ReadyToRace clears it for each race.
        /// </summary>
        List<RaceInfo> _raceInfoList = null;
        bool _gameStart = false;

        /// <summary>
        /// Kept so that OnDisable can kill the tweens.
        /// </summary>
        Sequence _seq = null;
        Tween _tween1 = null;
        Tween _tween2 = null;
        Tween _tween3 = null;


        void Awake()
        {
            this.confirmBtn.onClick.AddListener(() =>
            {
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                this.getReward();
            });

            int i = 0;
            // Rank labels are 1-based, so the first text reads rank 1.
            foreach( TextMeshProUGUI tmp in monsterRankTexts)
            {
                tmp.text = SingletonObject<DataText>.Instance.GetTextValue ("TEXT_RANK", i+1);
                i++;
            }
            this._raceInfoList = new List<RaceInfo>();
            this._gameStart = false;
        }

        void getReward()
        {
            // _rankIdx is 0-based, while the reward call takes the 1-based rank.
            int rankIdx = this._rankIdx;
            SingletonObject<Player>.Instance.GiveMonsterRaceReward(rankIdx + 1);

            this.Hide();
        }

        public void ReadyToRace()
        {
            GameStruct.CommonData commonData = SingletonObject<DataGame>.Instance.CommonData;
            MonsterRaceInfo info = SingletonObject<Player>.Instance.MonsterRaceInfo;
            // 지도 보여주기..
            GameStruct.MapData mapData = commonData.GetMapData(info.MapId);
            this.mapImg.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_MonsterRaceMap", "Map_" + mapData.SimpleMapImage);

            this.resultFrame.SetActive(false);

            this.startText.SetActive(true);
            _seq = DOTween.Sequence();
            _seq.Append(this.startText.transform.DOScale(1.3f, 0.1f).SetEase(Ease.InQuad));
            _seq.Append(this.startText.transform.DOScale(1.0f, 0.2f).SetEase(Ease.OutQuad));

            this._raceInfoList.Clear();

            for (int i = 0; i < 3; i++)
            {
                GameStruct.MonsterRaceData data = commonData.GetMonsterRaceData(info.MonsterIdList[i]);
                // Only monsters with race data are moved back to the start at x = -420 and given a
                // RaceInfo.
                if (null != data)
                {
                    
                    this.monsters[i].sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", data.MonsterImg);

                    this.monstersMentalBreakdowns[i].SetActive(false);
                    Vector3 pos = this.monsters[i].transform.localPosition;
                    pos.x = -420;
                    this.monsters[i].transform.localPosition = pos;

                    RaceInfo raceInfo = new RaceInfo();
                    raceInfo.data = data;
                    if (info.MapId == data.BonusMapId)
                    {
                        // 선호지역..
                        raceInfo.mapBonus = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("MONSTER_RACE_MAP_BONUS");
                    }
                    

                    // The first breakdown roll can happen 0.5 s into the race.
                    raceInfo.mentalInvincibleTime = 0.5f;
                    raceInfo.mentalBreakdownTime = 0.0f;
                    this._raceInfoList.Add(raceInfo);
                }
            }

            // 흔들림..
            _tween1 = monsters[0].transform.DOShakeRotation(0.3f, new Vector3(0, 15, 0), 10, 0.0f, true).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);
            _tween2 = monsters[1].transform.DOShakeRotation(0.3f, new Vector3(0, 15, 0), 10, 0.0f, true).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);
            _tween3 = monsters[2].transform.DOShakeRotation(0.3f, new Vector3(0, 15, 0), 10, 0.0f, true).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo);

            StartCoroutine(startGame());
        }

        // 게임 시작..
        IEnumerator startGame()
        {
            // 문구 보여주고..
            yield return new WaitForSeconds(0.8f);
            startText.SetActive(false);

            this._gameStart = true;
        }

        

        void finishRace()
        {
            this.resultFrame.SetActive(true);

            // 등수 확인..

            for (int i = 0; i < 3; i++)
            {
                // Distance is simply the final x position, so a higher x ranks ahead.
                this._raceInfoList[i].distance = monsters[i].transform.localPosition.x;
            }

            // Sorts in descending order, so index 0 is the leader.
            _raceInfoList.Sort(Comparer<RaceInfo>.Create((a, b) => b.distance.CompareTo(a.distance)));

            for (int i = 0; i < 3; i++)
            {
                this.monsterRankImgs[i].sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Boss", this._raceInfoList[i].data.MonsterImg);
            }

            
            for(int i=0; i<3; i++)
            {
                // Looks up the id of the player's selected monster and stores its rank index.
                if(SingletonObject<Player>.Instance.MonsterRaceInfo.MonsterIdList[SingletonObject<Player>.Instance.MonsterRaceInfo.SelectedIndex] == _raceInfoList[i].data.MonsterId)
                {
                    this._rankIdx = i;
                    break;
                }
            }

            // 보상..
            string rewardKey = string.Format("MONSTER_RACE_RANK_{0}_REWARD", this._rankIdx + 1);
            rewardValue.text = SingletonObject<DataGame>.Instance.CommonData.GetRuleServer (rewardKey).ToMoneyString();
        }

        int _rankIdx = 0;

        /// <summary>
        /// Adds speed once per fixed step without scaling by time, so the race pace follows the
        /// physics timestep. Inside FixedUpdate, Unity's Time.deltaTime returns the fixed step used
        /// by the timers below.
        /// </summary>
        void FixedUpdate()
        {
            if (_gameStart == false)
                return;

            int arrived = -1;

            for (int i = 0; i < 3; i++)
            {
                RaceInfo raceInfo = this._raceInfoList[i];

                
                // 스피드..
                float speed = raceInfo.data.Speed;

                // 지도 보너스..
                if (0.0f < raceInfo.mapBonus)
                {
                    // For example, Speed 3 with a 20 % bonus moves 3.6 units per step.
                    speed *= (float)(1.0 + (raceInfo.mapBonus * 0.01));
                }
                    
                // 멘탈 붕괴 중이면..
                if (0.0f < raceInfo.mentalBreakdownTime)
                {
                    // 이펙트만 삑 삑...
                    this.monstersMentalBreakdowns[i].SetActive(true);
                    // 일시적으로 멈춤..
                    speed *= 0.1f;
                }
                else
                {
                    this.monstersMentalBreakdowns[i].SetActive(false);
                }
                

                // 타임 줄이기.. (삑삑 대기시간..)
                raceInfo.mentalInvincibleTime -= Time.deltaTime;
                raceInfo.mentalBreakdownTime -= Time.deltaTime;


                // 최소 한번씩은 삑삑..
                if ( raceInfo.mentalInvincibleTime <= 0.0f && raceInfo.mentalBreakdownTime <= 0.0f)
                {
                    // 멘탈에 따른 붕괴 확률..
                    if (raceInfo.data.Mental <= UnityEngine.Random.Range(0, 100))
                    {
                        raceInfo.mentalBreakdownTime = UnityEngine.Random.Range(0.9f, 1.2f);
                        raceInfo.mentalInvincibleTime = raceInfo.mentalBreakdownTime + 0.7f;
                    }
                    else
                    {
                        raceInfo.mentalInvincibleTime = 1.0f;
                    }
                }

                // 이동..
                Vector3 pos = this.monsters[i].transform.localPosition;
                pos.x += speed;
                this.monsters[i].transform.localPosition = pos;

                // The finish line is x = 580. The break stops the monsters after this one from
                // moving this step, so ranking uses positions at that moment.
                if (580 <= pos.x)
                {
                    // 도착..
                    arrived = i;
                    break;
                }
            }

            // 도착하면 결과보여주기..
            if (0 <= arrived)
            {
                // Cleared before finishRace, so the result is computed only once.
                this._gameStart = false;
                this.finishRace();
            }
        }

        void OnDisable()
        {
            // Kills the sequence and shakes only while DOTween's instance still exists.
            if(DOTween.instance != null)
            {
                _seq?.Kill();
                _tween1?.Kill();
                _tween2?.Kill();
                _tween3?.Kill();
            }
        }
    }
}
