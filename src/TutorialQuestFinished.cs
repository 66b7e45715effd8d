/*
 * Shows the tutorial-completion reward popup and grants its reward when the player confirms. Start
 * fills the localized title, a description that includes the player's name, and the diamond amount
 * taken from the TUTORIAL_DONE achievement entry. It then spawns a firework effect under the
 * popup. The OK button calls getReward, which claims the reward through Player and removes the
 * effect. Unless the stored ReviewOk flag is set, it also opens the rating popup. Finally it hides
 * and destroys this popup.
 */
using FreeNet;
using GameStruct;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TordeTec
{
    public class TutorialQuestFinished : PopupBase
    {
        public Button btnOk;
        public TextMeshProUGUI confirmText;
        public TextMeshProUGUI title;
        public TextMeshProUGUI desc;
        public TextMeshProUGUI reward;

        /// <summary>
        /// Created in Start and destroyed in getReward, which null-checks it first.
        /// </summary>
        GameObject effectObj;

        private void Awake()
        {
            btnOk.onClick.AddListener(() =>
            {
                getReward();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
        }
        private void Start()
        {
            confirmText.text = SingletonObject<DataText>.Instance.GetText("TEXT_DAILY_QUEST_REWARD_RECEIVE");

            title.text = SingletonObject<DataText>.Instance.GetText("TEXT_TUTORIAL_ALL_CLEAR_REWARD_TITLE");
            desc.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_TUTORIAL_ALL_CLEAR_REWARD_DESC", SingletonObject<Player>.Instance.UserName);
            var quest = SingletonObject<DataGame>.Instance.CommonData.GetAchievementData(ACHIEVEMENT_FIXED_ID.TUTORIAL_DONE, 0);
            reward.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DIAMOND_COUNT", quest.Reward.Value);

            var effectPrefab = SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("UIEffect/Firework_01");
            effectObj = Instantiate(effectPrefab, Vector3.zero, effectPrefab.transform.rotation);
            // Passing false for worldPositionStays keeps the prefab's local placement relative to
            // this popup instead of converting from world space.
            effectObj.transform.SetParent(this.gameObject.transform, false);
        }

        void showRatingPopup()
        {
            GameObject go = GameObject.Find("Canvas Popup");
            var popup = Instantiate(SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("RatingPopup"), transform);
            // Moving the rating popup onto the shared canvas lets it outlive the Destroy at the
            // end of getReward. GameObject.Find returns null if no object has that name.
            popup.transform.SetParent(go.transform, false);

            // Counts each showing and saves at once, so the count persists across sessions.
            SingletonObject<DataGame>.Instance.clientStoredData.ReviewShowingCount++;
            SingletonObject<DataGame>.Instance.SaveClientStoredData();
        }

        void getReward()
        {
            SingletonObject<Player>.Instance.GetTutorialQuestReward();
            if (null != effectObj)
                Destroy(effectObj.gameObject);

            if (!SingletonObject<DataGame>.Instance.clientStoredData.ReviewOk)
            {
                showRatingPopup();
            }
            Hide(false);
            Destroy(this.gameObject);
        }
    }
}
