/*
 * Runs a two-digit lottery ticket picker. Each of two rows of numbered buttons picks one digit,
 * and confirming sends the combined number to the server. Awake wires buttons and labels once, and
 * OnEnable refreshes the current ticket and last round's results. firstNumber and secondNumber
 * hold the 1-based picks that the select handlers, updateNumber and confirmNumber all read and
 * write. When the player's stored ticket number is positive, the number buttons refuse new picks
 * and confirm is disabled. A successful purchase acknowledgement redraws the picks from that
 * stored ticket.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using UnityEngine.UI.Extensions;
using GameStruct;

namespace TordeTec
{
    public class LotteryTicketPopup : PopupBase
    {

        /// <summary>
        /// Holds the label, selection highlight and button found on one number button object.
        /// </summary>
        private class ItemWiget
        {
            public TextMeshProUGUI number;
            public Image selected;
            public Button btnAction;
        }

        // 당첨숫자..
        public GameObject[] objList1 = null;
        /// <summary>
        /// Built in Awake with one entry per objList1 object, in the same order; entry i is
        /// labelled i + 1.
        /// </summary>
        private ItemWiget[] itemList1 = null;

        public GameObject[] objList2 = null;
        private ItemWiget[] itemList2 = null;

        public TextMeshProUGUI titleText = null;
        public TextMeshProUGUI lotteryWinningsText = null;
        public TextMeshProUGUI lotteryWinnings = null;

        // 지난주 당첨번호
        public TextMeshProUGUI prevLotteryNumbersText = null;
        public TextMeshProUGUI prevLotteryNumbers = null;
        public TextMeshProUGUI prevLotteryWinningsText = null;
        public TextMeshProUGUI prevLotteryWinnings = null;
        public TextMeshProUGUI prevLotteryWinners = null;

        public Button btnConfirm = null;        // 확정..
        public Button btnExit = null;

        public Button btnHelp = null;
        public GameObject helpPopup = null;

        

        /// <summary>
        /// 1-based picks from the first and second rows, where 0 means nothing is chosen;
        /// confirmNumber rejects any value below 1.
        /// </summary>
        int firstNumber = 0;
        int secondNumber = 0;

        void Awake()
        {
            // The handler stays subscribed from Awake until OnDestroy, so acknowledgements also
            // reach this popup while it is inactive.
            ProcessPacket.RecvSuccessPacketEvent += processPacket;
            this.btnExit.onClick.AddListener(() => { Hide();  SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP"); });
            
            this.btnConfirm.onClick.AddListener(() =>
            {
                confirmNumber();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            this.btnHelp.onClick.AddListener(() =>
            {
                showHelp();
                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });

            int i = 0;

            itemList1 = new ItemWiget[objList1.Length];
            itemList2 = new ItemWiget[objList2.Length];

            i = 0;
            foreach (GameObject obj in objList1)
            {
                itemList1[i] = new ItemWiget();
                itemList1[i].number = obj.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList1[i].selected = obj.transform.Find("Selected").gameObject.GetComponent<Image>();
                itemList1[i].btnAction = obj.GetComponent<Button>();

                // A per-iteration copy for the closure; i is declared outside the loop, so
                // capturing it would give every button the final count.
                int btnIdx = i;
                itemList1[i].btnAction.onClick.AddListener(() =>
                {
                    // The null-conditional gives a nullable int, and 0 < null is false, so a
                    // missing ticket property lets the pick through. A positive stored number
                    // blocks any change.
                    if( 0 < SingletonObject<Player>.Instance.Storage.GetLotteryTicketProperty()?.LotteryNumbers)
                    {
                        Popup.Notification (SingletonObject<DataText>.Instance.GetText ("TEXT_ALREADY_BUY_LOTTERY_TICKETS"));
                        return;
                    }

                    selectNumber1 (btnIdx);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });

                // Button index 0 shows "1", which matches the index + 1 that selectNumber1 stores.
                itemList1[i].number.text = (i + 1).ToString();
                i++;
            }

            i = 0;
            foreach (GameObject obj in objList2)
            {
                itemList2[i] = new ItemWiget();
                itemList2[i].number = obj.transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>();
                itemList2[i].selected = obj.transform.Find("Selected").gameObject.GetComponent<Image>();
                itemList2[i].btnAction = obj.GetComponent<Button>();

                int btnIdx = i;
                itemList2[i].btnAction.onClick.AddListener(() =>
                {
                    if (0 < SingletonObject<Player>.Instance.Storage.GetLotteryTicketProperty()?.LotteryNumbers)
                    {
                        Popup.Notification (SingletonObject<DataText>.Instance.GetText ("TEXT_ALREADY_BUY_LOTTERY_TICKETS"));
                        return;
                    }

                    selectNumber2 (btnIdx);
                    SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                });

                itemList2[i].number.text = (i + 1).ToString();
                i++;
            }

            this.titleText.text = SingletonObject<DataText>.Instance.GetText ("TEXT_LOTTERY_TICKET_TITLE");
            this.lotteryWinningsText.text = SingletonObject<DataText>.Instance.GetText ("TEXT_LOTTERY_TICKET_WINNINGS");
            this.prevLotteryNumbersText.text = SingletonObject<DataText>.Instance.GetText ("TEXT_LOTTERY_TICKET_PREV_NUMBERS");
            this.prevLotteryWinningsText.text = SingletonObject<DataText>.Instance.GetText ("TEXT_LOTTERY_TICKET_PREV_WINNINGS");

            // Picks are reset first, then updateNumber restores them from any stored ticket.
            firstNumber = 0;
            secondNumber = 0;

            
            updateNumber ();
            updatePrevInfo ();
        }

        void OnDestroy()
        {
            ProcessPacket.RecvSuccessPacketEvent -= processPacket;
        }
        public override void OnEnable()
        {                 
            // Registers with the popup manager on every enable, not only the first.
            if (null != SingletonObject<PopupManager>.Instance)
            {
                SingletonObject<PopupManager>.Instance.AddPopup(this);
            }

            // Skips the refresh if Awake has not built the widget arrays.
            if (null == this.itemList1)
                return;

            updateNumber ();
            updatePrevInfo ();
        }

        void updatePrevInfo()
        {
            prevLotteryNumbers.text = SingletonObject<Player>.Instance.PrevLotteryNumber.ToString();
            prevLotteryWinnings.text = SingletonObject<Player>.Instance.PrevLotteryWinnings.ToMoneyString();

            // The split needs both a positive pot and at least one winner; otherwise the
            // no-winners text is shown. For example, a pot of 1000 with 3 winners shows 333,
            // because integer division drops the remainder.
            if(SingletonObject<Player>.Instance.PrevLotteryWinnings > 0 &&
                SingletonObject<Player>.Instance.PrevLotteryWinnersCount > 0)
            {
                // 당첨금..
                int winnings = SingletonObject<Player>.Instance.PrevLotteryWinnings / SingletonObject<Player>.Instance.PrevLotteryWinnersCount;

                prevLotteryWinners.text = SingletonObject<DataText>.Instance.GetTextValue ("TEXT_LOTTERY_WINNERS", SingletonObject<Player>.Instance.LotteryWinner, winnings);
            }
            else
            {
                prevLotteryWinners.text = SingletonObject<DataText>.Instance.GetText ("TEXT_LOTTERY_TICKET_PREV_NO_WINNERS");
            }
        }

        void updateNumber()
        {
            // Stays 0 when there is no ticket property, which takes the no-ticket branch.
            int ticketNumber = 0;
            if (null != SingletonObject<Player>.Instance.Storage.GetLotteryTicketProperty())
                ticketNumber = SingletonObject<Player>.Instance.Storage.GetLotteryTicketProperty().LotteryNumbers;

            if (0 < ticketNumber)
            {                
                // Decodes the stored number as tens and units, the inverse of confirmNumber's
                // encoding. For example, 37 gives firstNumber 3 and secondNumber 7, then
                // selectNumber1(2) and selectNumber2(6), which highlight the buttons labelled 3
                // and 7.
                firstNumber = ticketNumber / 10;
                secondNumber = ticketNumber % 10;

                this.selectNumber1(firstNumber -1);
                this.selectNumber2(secondNumber-1);
                // Confirm stays disabled while a ticket is stored, so the pick cannot be
                // resubmitted.
                this.btnConfirm.interactable = false;
            }
            else
            {
                // With no ticket, all highlights and picks are cleared so the player starts fresh.
                foreach (ItemWiget itemWiger in itemList1)
                {
                    itemWiger.selected.gameObject.SetActive(false);
                }

                foreach (ItemWiget itemWiger in itemList2)
                {
                    itemWiger.selected.gameObject.SetActive(false);
                }

                firstNumber = 0;
                secondNumber = 0;

                this.btnConfirm.interactable = true;
            }

            // The current pot is refreshed in both branches.
            lotteryWinnings.text = SingletonObject<Player>.Instance.LotteryWinnings.ToMoneyString();
        }

        /// <summary>
        /// Works like a radio group: it hides every highlight in the row, lights the chosen index,
        /// and stores the 1-based value.
        /// </summary>
        void selectNumber1(int index)
        {
            foreach (ItemWiget itemWiger in itemList1)
            {
                itemWiger.selected.gameObject.SetActive(false);
            }

            itemList1[index].selected.gameObject.SetActive(true);

            this.firstNumber = index + 1;
        }

        void selectNumber2(int index)
        {
            foreach (ItemWiget itemWiger in itemList2)
            {
                itemWiger.selected.gameObject.SetActive(false);
            }

            itemList2[index].selected.gameObject.SetActive(true);

            this.secondNumber = index + 1;
        }

        // 확인 핸들러
        void confirmNumber()
        {

            // Both rows must have a pick before anything is sent.
            if (firstNumber < 1 || secondNumber < 1)
            {
                Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_PLEASE_SELECT_LOTTERY_NUMBERS"));
                return;
            }

            // For example, picks 3 and 7 give 3 * 10 + 7 = 37.
            int ticketNumbers = (this.firstNumber * 10) + this.secondNumber;
            // Only sends the request. The popup changes once BUY_LOTTERY_TICKET_ACK arrives and
            // updateNumber reads the stored ticket.
            SendPacket.User.BuyLotteryTicketsReq(ticketNumbers);
        }

        void showHelp()
        {
            // The help popup is filled with lottery content before it is shown.
            this.helpPopup.GetComponent<HelpPopup>().SetData("lottery");
            this.helpPopup.SetActive(true);
        }

        void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
        {
            // Protocols other than the purchase acknowledgement are ignored.
            switch (protocol)
            {
            case PROTOCOL.BUY_LOTTERY_TICKET_ACK:
                {
                    // Redraws from the stored ticket, which locks the buttons and disables confirm
                    // if the stored number is now positive.
                    updateNumber ();
                    Popup.Notification (SingletonObject<DataText>.Instance.GetText ("TEXT_BUY_LOTTERY_TICKECT_COMPLETED"));
                }
                break;
            }
        }
    }
}
