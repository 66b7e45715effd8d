/*
 * Shows the guild's buffs with their remaining time and the guild funds, and lets the player buy
 * each buff with guild points or diamonds. Start pairs each row in objList with the buff
 * definition at the same index, caches its widgets and binds two purchase buttons that pass the
 * row index plus one as the buff id. Update runs each frame, and OnEnable and processPacket also
 * call it; it redraws the funds when they change and redraws every row's remaining time from
 * server time. OnEnable registers the popup with PopupManager, and the packet subscription is
 * removed in OnDestroy.
 */
using FreeNet;
using GameStruct;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace TordeTec
{
    public class GuildBuffPopup : PopupBase
    {
        public GameObject[] objList;
        private ItemWiget[] itemList;

        public TextMeshProUGUI guildPoint;
        public Button exitBtn;
        /// <summary>
        /// Last funds value drawn; -1 makes the first Update write the text unless the funds are
        /// themselves -1.
        /// </summary>
        long prevGuildPoint = -1;

        void Start()
        {
            ProcessPacket.RecvSuccessPacketEvent += new ProcessPacket.RecvSuccessPacketHandler(processPacket);

            itemList = new ItemWiget[objList.Length];

            var buffDatas = SingletonObject<DataGame>.Instance.CommonData.GetGuildBuffDatas();

            var index = 0;
            foreach (var obj in objList)
            {
                // buffDatas is indexed by row, so it must hold at least objList.Length entries.
                var data = buffDatas[index];
                itemList[index] = new ItemWiget();
                itemList[index].abilityName = obj.transform.Find("Text_Name").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].leftTime = obj.transform.Find("Text_LeftTime").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].purchaseBtn1 = obj.transform.Find("Button_Purchase1").gameObject.GetComponent<Button>();
                itemList[index].purchaseBtn1Text = obj.transform.Find("Button_Purchase1/Cost").gameObject.GetComponent<TextMeshProUGUI>();
                itemList[index].purchaseBtn2 = obj.transform.Find("Button_Purchase2").gameObject.GetComponent<Button>();
                itemList[index].purchaseBtn2Text = obj.transform.Find("Button_Purchase2/Cost").gameObject.GetComponent<TextMeshProUGUI>();

                var tmp = index;
                itemList[index].purchaseBtn1.onClick.AddListener(() =>
                {
                    PurchaseBuffByGuildPoint(tmp);
                });

                itemList[index].purchaseBtn2.onClick.AddListener(() =>
                {
                    purchaseBuffByDiamond(tmp);
                });

                // The text key is built from the ability value, so each BuffAbility needs a
                // matching TEXT_ABILITY_ entry.
                string strAbility = "TEXT_ABILITY_" + data.BuffAbility;
                itemList[index].abilityName.text = string.Format("{0} {1}%", SingletonObject<DataText>.Instance.GetText(strAbility), data.BuffValue.ToMoneyString());
                itemList[index].purchaseBtn1Text.text = data.GuildPointCost.ToMoneyString();
                itemList[index].purchaseBtn2Text.text = data.DiamondCost.ToMoneyString();

                index++;
            }

            exitBtn.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlaySFX("SOUND_EFFECT_POPUP");
                Hide(false);
            });

        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= new ProcessPacket.RecvSuccessPacketHandler(processPacket);
        }

        public override void OnEnable()
        {
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            // Unity calls OnEnable before Start, so on the first enable itemList is still null and
            // there are no rows to refresh.
            if (null == itemList)
            {
                return;
            }
            Update();
        }

        private void PurchaseBuffByGuildPoint(int index)
        {
            // Rows are 0-based and buff ids 1-based: row 0 buys buff 1.
            SingletonObject<Guild>.Instance.PurchaseGuildBuffByGuildPoint(index + 1);
        }

        private void purchaseBuffByDiamond(int index)
        {
            SingletonObject<Guild>.Instance.PurchaseGuildBuffByDiamond(index + 1);
        }

        private void Update()
        {
            if (prevGuildPoint != SingletonObject<Guild>.Instance.GuildProp.GuildFunds)
            {
                prevGuildPoint = SingletonObject<Guild>.Instance.GuildProp.GuildFunds;
                guildPoint.text = SingletonObject<Guild>.Instance.GuildProp.GuildFunds.ToMoneyString();
            }

            var index = 0;
            var now = SingletonObject<DataServer>.Instance.GetServerTime();
            foreach (var item in itemList)
            {
                // Incremented before use so buff ids start at 1, matching the ids the purchase
                // buttons send.
                index++;
                System.TimeSpan ts = System.TimeSpan.Zero;
                var buffProp = SingletonObject<Guild>.Instance.GetGuildBuff(index);
                // ts stays zero when there is no buff or it has expired, which falls through to
                // the 0h 0m text.
                if (null != buffProp && now < buffProp.BuffExpiredTime)
                {
                    ts = buffProp.BuffExpiredTime - now;
                }

                // Example: 125.5 minutes left gives h = 125 / 60 = 2 and m = (int)(125.5 % 60) =
                // 5. Under one minute both stay 0, which is the same text as an expired buff.
                if (0 < ts.TotalMinutes)
                {
                    int h = 0;
                    if (60 < ts.TotalMinutes)
                    {
                        h = (int)(ts.TotalMinutes) / 60;
                    }

                    int m = 0;
                    if (1 <= ts.TotalMinutes)
                    {
                        m = (int)(ts.TotalMinutes % 60);
                    }
                    item.leftTime.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_GUILD_BUFF_LEFT_TIME", h, m);
                }
                else
                {
                    item.leftTime.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_GUILD_BUFF_LEFT_TIME", 0, 0);
                }
                
            }
        }

        private void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            switch (protocol)
            {
                // Purchase and buff query acks redraw at once. The refresh notice only shows a
                // message, since Update runs each frame anyway.
                case PROTOCOL.PURCHASE_GUILD_BUFF_ACK:
                case PROTOCOL.GET_GUILD_BUFF_ACK:
                    Update();
                    break;
                case PROTOCOL.REFRESH_GUILD_BUFF_NOTIFY:
                    Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_BUFF_PURCHASE_COMPLETED"));
                    break;
            }
        }

        private class ItemWiget
        {
            public TextMeshProUGUI abilityName;
            public TextMeshProUGUI leftTime;

            public Button purchaseBtn1;
            public TextMeshProUGUI purchaseBtn1Text;
            public Button purchaseBtn2;
            public TextMeshProUGUI purchaseBtn2Text;
        }
    }

}
