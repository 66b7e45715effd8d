/*
 * Shows the player's profile popup: league badge and name, current and best rating, total battle
 * power, nickname, portraits of up to five battle units, and two switchable tabs for battle
 * parameters and battle records. Start wires the buttons and tab handlers, creates the hero list
 * and fills everything through updateInfo. Each later enable refills the popup. Hero portraits
 * come from the object pool and go back to it on every refresh and on Hide, so heroList only holds
 * the portraits currently shown.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class CharacterInfo : PopupBase
    {
        public CharacterInfo() { }

        public enum MenuType
        {
            BATTLE_PARAMETER = 0,
            BATTLE_RECORD = 1,
        }

        /// <summary>
        /// Starts at BATTLE_PARAMETER (the enum default 0), so that tab is highlighted on the first
        /// fill; ChangeMenu ignores a request for the tab already current.
        /// </summary>
        private MenuType currentType;
        public Button btnExit;
        public Button btnLeagueInfo;
        public Image badgeOfRank;
        public TextMeshProUGUI rankText;
        public TextMeshProUGUI currentRatingText;
        public TextMeshProUGUI maxRatingText;

        public TextMeshProUGUI battlePowerText;

        public TextMeshProUGUI userNameText;
        public Button btnUserNameModification;

        public GameObject heroImgFrame;
        /// <summary>
        /// Stays null until Start runs. OnEnable uses that null to skip its refresh on the first
        /// enable, because Unity calls OnEnable before Start and Start fills the view itself.
        /// </summary>
        private List<GameObject> heroList;

        /// <summary>
        /// Indexed by MenuType value: entry 0 is the battle parameter tab and entry 1 the battle
        /// record tab. It needs at least two entries, each with a Button component and a child
        /// named Text.
        /// </summary>
        public GameObject[] menuList;

        public BattleRecord battleRecord;
        public CharacterBattleParameter battleParamter;

        private GameObject changeNickNamePopup;
        public GameObject leagueInfoPopup;

        void Start()
        {
            // Keeps the shown name in step with nickname changes made while this popup exists;
            // OnDestroy removes the handler so the static event does not keep calling a destroyed
            // popup.
            Player.NicknameChangedEvent += updateNickname;
            btnExit.onClick.AddListener(() =>
            {
                Hide();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
            btnLeagueInfo.onClick.AddListener(() =>
            {
                showLeagueInfo();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");
            });
            btnUserNameModification.onClick.AddListener(() =>
            {
                changeUserName();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            int idx = 0;
            // idx advances with n, so each menuList entry gets the handler for the enum value
            // equal to its index. itemType is a fresh copy on each pass, so each delegate keeps
            // its own tab rather than the loop's last value.
            for (int n = (int)MenuType.BATTLE_PARAMETER; n <= (int)MenuType.BATTLE_RECORD; ++n)
            {
                var itemType = (MenuType)n;
                menuList[idx].GetComponent<Button>().onClick.AddListener(
                delegate ()
                {
                    ChangeMenu(itemType);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });
                ++idx;
            }

            heroList = new List<GameObject>();

            updateInfo();
        }

        void OnDestroy()
        {
            Player.NicknameChangedEvent -= updateNickname;
        }
        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }
            if (null == heroList)
            {
                return;
            }
            updateInfo();
        }
        private void deleteHeroObjs()
        {
            foreach (GameObject hero in this.heroList)
            {
                SingletonObject<ObjectPool>.Instance.ReleaseObject(hero);
            }
            this.heroList.Clear();
        }
        /// <summary>
        /// A forced hide skips the PopupManager bookkeeping. The hero portraits are released either
        /// way, even when the object is already inactive.
        /// </summary>
        public override void Hide(bool force = false)
        {
            if (null != SingletonObject<PopupManager>.Instance && false == force)
            {
                SingletonObject<PopupManager>.Instance.DelPopup();
            }
            deleteHeroObjs();
            if (false == gameObject.activeSelf)
            {
                return;
            }
            gameObject.SetActive(false);
        }

        public void ChangeMenu(MenuType type)
        {
            if (currentType == type)
            {
                return;
            }
            currentType = type;
            updateMenu();
        }

        /// <summary>
        /// Resets every tab label to white, then colors the current tab's label yellow, and shows
        /// only the panel that matches the current tab.
        /// </summary>
        private void updateMenu()
        {
            Color col;

            ColorUtility.TryParseHtmlString("#FFFFFF", out col);

            foreach (var item in this.menuList)
            {
                item.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = col;
            }

            ColorUtility.TryParseHtmlString("#FFF000", out col);

            this.menuList[(int)currentType].transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().color = col;

            if (MenuType.BATTLE_PARAMETER == currentType)
            {
                battleParamter.gameObject.SetActive(true);
                battleRecord.gameObject.SetActive(false);
            }
            else
            {
                battleParamter.gameObject.SetActive(false);
                battleRecord.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The first call builds the popup from the ChangeUserName resource and moves it under the
        /// Canvas Top object without keeping world position. Later calls only reactivate that same
        /// instance.
        /// </summary>
        private void changeUserName()
        {
            if (null == changeNickNamePopup)
            {
                var CharacterInfoObj = GameObject.Find("Canvas Top");
                var reward = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("ChangeUserName");
                this.changeNickNamePopup = GameObject.Instantiate(reward, transform);
                this.changeNickNamePopup.transform.SetParent(CharacterInfoObj.transform, false);
                return;
            }
            this.changeNickNamePopup.SetActive(true);
        }

        private void showLeagueInfo()
        {
            leagueInfoPopup.SetActive(true);
        }
        private void updateNickname()
        {
            this.userNameText.text = SingletonObject<Player>.Instance.UserName;
        }

        private void updateBattlePower()
        {
            // A NaN total leaves the previous text in place instead of formatting it.
            if (Double.IsNaN(SingletonObject<Battle>.Instance.TotalBattlePower))
            {
                return;
            }
            this.battlePowerText.text = SingletonObject<Battle>.Instance.TotalBattlePower.ToDamageString();
        }

        /// <summary>
        /// Rating values get a pt suffix after money-style formatting. Old portraits are released
        /// before the rebuild so repeated enables do not stack them. Slots 0 to 4 of the Character
        /// group are tried in order. A slot is skipped if it has no unit, if its creature id has no
        /// data, or if no portrait item is made, so fewer than five may appear. The tab highlight
        /// and both tab lists are refreshed last.
        /// </summary>
        private void updateInfo()
        {
            var ClientData = SingletonObject<DataGame>.Instance.CommonData;
            var propertyStorage = SingletonObject<Player>.Instance.Storage;
            var playerLeaguedata = SingletonObject<DataGame>.Instance.CommonData.GetLeagueByDataId(SingletonObject<Player>.Instance.GetCurrentLeagueId());

            this.badgeOfRank.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_LeagueIcon", playerLeaguedata.IconImg);
            this.rankText.text = SingletonObject<DataGame>.Instance.GetLeagueName(playerLeaguedata.DataId);
            this.currentRatingText.text = propertyStorage.RankingProp.Rating.ToMoneyString() + "pt";
            this.maxRatingText.text = propertyStorage.RankingProp.MaxRating.ToMoneyString() + "pt";
            deleteHeroObjs();
            for (int n = 0; n < 5; ++n)
            {
                var battleUnit = SingletonObject<Battle>.Instance.GetBattleUnit("Character", n);
                if (null == battleUnit)
                {
                    continue;
                }
                var creatureData = ClientData.GetCreature(battleUnit.CreatureId);
                if (null == creatureData)
                {
                    continue;
                }

                var heroImg = SingletonObject<DataGame>.Instance.CreateHeroItem(creatureData, transform, heroImgFrame, true);
                if (null == heroImg)
                {
                    continue;
                }
                heroList.Add(heroImg);
            }
            updateNickname();
            updateBattlePower();
            updateMenu();
            this.battleParamter.UpdateItemList();
            this.battleRecord.UpdateItemList();

        }
    }
}
