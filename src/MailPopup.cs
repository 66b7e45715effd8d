/*
 * Lists the player's claimable mail as instantiated rows. Each row shows an attachment icon,
 * count, text, expiry and a claim button, and a claim-all button sits alongside. The rows are
 * rebuilt from stored mail when the popup is enabled, when the player's mail changes, and when UTC
 * time passes the earliest expiry found in the last rebuild. Claims go to the API client as mail
 * instance ids, and the client's mail-operation event re-runs updateButtons. prefabList and
 * claimButtons are filled together per row and emptied together by removeItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class MailPopup : PopupBase
    {
        /// <summary>
        /// Row objects and their claim buttons, in matching order; updateItemList adds to both and
        /// removeItems empties both.
        /// </summary>
        readonly List<GameObject> prefabList = new List<GameObject>();
        readonly List<Button> claimButtons = new List<Button>();
        /// <summary>
        /// Earliest expiry among the shown rows. It stays MaxValue when nothing expires, so Update
        /// never triggers a rebuild.
        /// </summary>
        DateTime nextExpiry = DateTime.MaxValue;

        /// <summary>UTC now — mailbox uses UTC instants, not device local time.</summary>
        DateTime MailNow { get { return DateTime.UtcNow; } }

        /// <summary>
        /// Evaluates every mail against a single captured instant. It sorts by InstanceId so row
        /// order stays stable across rebuilds.
        /// </summary>
        List<MailProperty> availableMail()
        {
            var now = this.MailNow;
            return SingletonObject<Player>.Instance.Storage.GetAllMail()
                .Where(m => MailboxAvailability.IsClaimable(m, now))
                .OrderBy(m => m.InstanceId)
                .ToList();
        }

        public Button btnExit;
        public Button btnGetAll;
        public GameObject itemList;

        void Awake()
        {
            // Both subscriptions are removed in OnDestroy.
            Player.MailChangedEvent += updateItemList;
            ApiClient.MailOperationChanged += updateButtons;

            this.btnExit.onClick.AddListener(()=>{Hide();  SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");});

            this.btnGetAll.onClick.AddListener(() =>
            {
                this.getItemAll();
            });

            // 우편함
            this.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_MAILBOX");
            this.transform.Find("Desc").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_MAILBOX_DESC");
        }

        void OnDestroy()
        {
            Player.MailChangedEvent -= updateItemList;
            ApiClient.MailOperationChanged -= updateButtons;
        }

        void Update()
        {
            // Checked every frame. Reaching the expiry rebuilds the list, which drops the expired
            // mail and recomputes nextExpiry.
            if (this.MailNow >= this.nextExpiry)
            {
                this.updateItemList();
            }
        }

        public override void Hide(bool force = false)
        {
            // Passing force skips DelPopup on the manager, but the rows are still destroyed and
            // the object deactivated.
            if (null != SingletonObject<PopupManager>.Instance && !force)
            {
                SingletonObject<PopupManager>.Instance.DelPopup();
            }

            // Rows are destroyed on every hide, and the next enable builds them again.
            this.removeItems();
            this.gameObject.SetActive(false);
        }

        void removeItems()
        {
            foreach (var obj in this.prefabList)
            {
                // Destroy takes effect at the end of the frame, while the lists below are cleared
                // at once.
                Destroy(obj);
            }
            this.prefabList.Clear();
            this.claimButtons.Clear();
        }

        public override void OnEnable()
        {                            
            if(null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            if (null == this.itemList)
                return;

            // Draws stored mail immediately, then asks the client to refresh the mailbox.
            this.updateItemList();

            if (ApiClient.Instance != null)
                ApiClient.Instance.RefreshMailbox();
        }

        void updateItemList()
        {
            // Returns while the popup is inactive, so mail events received while hidden build
            // nothing; OnEnable rebuilds on show.
            if (!this.gameObject.activeInHierarchy || this.itemList == null || SingletonObject<Player>.Instance == null ||
                SingletonObject<Player>.Instance.Storage == null)
                return;

            this.removeItems();

            var mailList = this.availableMail();
            nextExpiry = DateTime.MaxValue;

            foreach (MailProperty prop in mailList)
            {
                var mailItemObject = Instantiate(SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("MailListItem"), this.transform);
                // Reparents with worldPositionStays false, so the row keeps its prefab local
                // layout inside the list container.
                mailItemObject.transform.SetParent(this.itemList.transform, false);

                // Material attachments with ids 1–6 and prize-reward attachments with ids 1–3 show
                // the shared chest sprite instead of the item icon. For example, Material id 4
                // shows the chest, and its text uses TEXT_LEAGUE_MATERIAL_TIER_4.
                var isMaterialChest = (GameStruct.ItemType)prop.AttachItemType == GameStruct.ItemType.Material
                                      && prop.AttachItemId >= 1 && prop.AttachItemId <= 6;
                // Prize reward chests
                var isPrizeChest = (GameStruct.ItemType)prop.AttachItemType == GameStruct.ItemType.PrizeReward
                                   && prop.AttachItemId >= 1 && prop.AttachItemId <= 3;
                var icon = mailItemObject.transform.Find("IconFrame/Icon").GetComponent<Image>();
                var chestIcon = mailItemObject.transform.Find("IconFrame/ChestIcon").GetComponent<Image>();
                icon.gameObject.SetActive(!isMaterialChest && !isPrizeChest);
                chestIcon.gameObject.SetActive(isMaterialChest || isPrizeChest);
                if (isMaterialChest || isPrizeChest)
                {
                    chestIcon.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_Item", "box03");
                }
                else
                {
                    icon.sprite = SingletonObject<DataGame>.Instance.GetItemIconSprite(
                        (GameStruct.ItemType)prop.AttachItemType, prop.AttachItemId);
                }
                // Set on the plain icon in every row, even when the chest icon is shown instead.
                icon.preserveAspect = true;

                mailItemObject.transform.Find("IconFrame/Count").GetComponent<TextMeshProUGUI>().text =
                    "x" + prop.Value.ToMoneyString();
                mailItemObject.transform.Find("Button_Get/Text_Name").GetComponent<TextMeshProUGUI>().text =
                     SingletonObject<DataText>.Instance.GetText("TEXT_RECEIVE");
                // Only these two title keys go through the text table; any other title is
                // displayed as stored.
                var titleText = prop.Title == "TEXT_PRIZE_REWARD_MAIL" || prop.Title == "TEXT_LOTTERY_REWARD_MAIL"
                    ? SingletonObject<DataText>.Instance.GetText(prop.Title)
                    : prop.Title;
                mailItemObject.transform.Find("Content").GetComponent<TextMeshProUGUI>().text =
                    isPrizeChest
                        ? titleText + "\n" + SingletonObject<DataText>.Instance.GetTextValue(
                            "TEXT_PRIZE_MAIL_DETAIL", prop.AttachItemId)
                        : isMaterialChest
                            ? titleText + "\n" + SingletonObject<DataText>.Instance.GetTextValue(
                                "TEXT_MAIL_MATERIAL_CHEST",
                                SingletonObject<DataText>.Instance.GetText(
                                    "TEXT_LEAGUE_MATERIAL_TIER_" + prop.AttachItemId))
                            : titleText;
                var expiredText = mailItemObject.transform.Find("BottomFrame/Expired").GetComponent<TextMeshProUGUI>();
                // An ExpiredTime of DateTime.MinValue means no expiry: the text is blank and the
                // mail is left out of nextExpiry. Other times are treated as UTC and converted to
                // device local time for display only.
                expiredText.text = prop.ExpiredTime != DateTime.MinValue
                    ? SingletonObject<DataText>.Instance.GetTextValue("TEXT_EXPIRED_DATE",
                        DateTime.SpecifyKind(prop.ExpiredTime, DateTimeKind.Utc).ToLocalTime()
                            .ToString("yyyy-MM-dd HH:mm:ss"))
                    : "";

                // 다음 expire 갱신..
                if (prop.ExpiredTime != DateTime.MinValue && prop.ExpiredTime < nextExpiry)
                {
                    nextExpiry = prop.ExpiredTime;
                }

                // Captured per row, so each button claims its own mail.
                MailProperty mailProp = prop;
                var button = mailItemObject.transform.Find("Button_Get").gameObject.GetComponent<Button>();
                this.claimButtons.Add(button);
                button.onClick.AddListener(() =>
                {
                    this.getItem(mailProp);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });

                this.prefabList.Add(mailItemObject);
            }

            // Applies the current online and busy state to the newly built buttons.
            this.updateButtons();
        }

        // Enable claim controls only when online and no mail operation is pending.
        void updateButtons()
        {
            // Claiming needs online mode, an authenticated client and no mail operation in
            // progress. Claim-all also needs at least one row.
            bool online = OnlineMode.Enabled && ApiClient.Instance != null && ApiClient.Instance.IsAuthenticated
                          && !ApiClient.Instance.MailBusy;
            if (this.btnGetAll != null)
                this.btnGetAll.interactable = online && this.claimButtons.Count > 0;
            foreach (var b in this.claimButtons)
            {
                if (b != null)
                    b.interactable = online;
            }
        }

        // 우편함 전체 수령..
        void getItemAll()
        {
            if (ApiClient.Instance != null)
            {
                // Recomputes the claimable ids at click time rather than reading the shown rows,
                // so mail that expired since the last rebuild is left out. Every id goes in one
                // request.
                ApiClient.Instance.ClaimMailbox(this.availableMail().Select(m => m.InstanceId).ToArray());
            }
        }

        // 우편 수령..
        void getItem(MailProperty prop)
        {
            if (ApiClient.Instance != null)
            {
                // Sends a single-id request through the same call as claim-all.
                ApiClient.Instance.ClaimMailbox(new[] { prop.InstanceId });
            }
        }
    }
}
