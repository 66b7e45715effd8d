/*
 * Fills one chat row from a chat message: the profile icon, a "[league/rank] name" label and the
 * message text, with the talk box sized to the text up to 682 wide. The report button raises the
 * static ChatReportEvent with the nickname stored by the last UpdateUI call, or an empty string
 * before any call.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace TordeTec
{
    public class FrameChatting : MonoBehaviour
    {
        public delegate void ChatReportHandler(string userName);
        public static event ChatReportHandler ChatReportEvent;

        [SerializeField]
        private UICharacterAppearance imgIconProfile;
        [SerializeField]
        private Button btnReport;
        [SerializeField]
        private TextMeshProUGUI textUserNickname;
        [SerializeField]
        private TextMeshProUGUI textContent;
        [SerializeField]
        private RectTransform frameTalkBoxRt;

        private readonly int SIZE_MAX_WIDTH = 682;
        private string nickname = string.Empty;

        public void UpdateUI(GameStruct.Chat chat)
        {
            // 신고버튼 클릭시 닉네임 알기 위해 시리얼라이즈 된 닉네임 설정
            nickname = chat.Name;

            string ranking = SingletonObject<DataText>.Instance.GetText("TEXT_NEWBIE");
            // The threshold is 50 × 2 = 100. StageRanking 4 shows rank 5, while 100 or more keeps
            // the newbie text.
            int _max_battle_tier_ranking = 50;
            _max_battle_tier_ranking *= 2;
            if (chat.StageRanking < _max_battle_tier_ranking)
            {
                ranking = SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK", chat.StageRanking + 1);
            }

            // Holds a text key; the league's NameAlias replaces it when League is above zero, and
            // either is looked up through GetText below.
            string leaguename = "TEXT_TRAINEE";
            if (0 < chat.League)
            {
                leaguename = SingletonObject<DataGame>.Instance.CommonData.GetLeagueByDataId(chat.League).NameAlias;
            }

            imgIconProfile.SetData(chat.CostumeId);
            textUserNickname.text = string.Format("[{0}/{1}] {2}", SingletonObject<DataText>.Instance.GetText( leaguename), ranking, chat.Name);
            textContent.text = chat.Content;

            //최대 사이즈보다 커지는지 체크        
            UpdateSize();
        }

        // 최대 사이즈보다 커지는지 체크
        private void UpdateSize()
        {
            RectTransform rt = (RectTransform)transform;
            RectTransform contentRt = textContent.rectTransform;

            // The width is the text's preferred width capped at 682, so a preferred width of 900
            // gives 682 and 300 stays 300.
            float width1 = Mathf.Min(textContent.preferredWidth, SIZE_MAX_WIDTH);
            float width2 = Mathf.Min(textContent.preferredWidth, SIZE_MAX_WIDTH);
            contentRt.sizeDelta = new Vector2(width1, 0);
            // The height is read after the width is set, because the preferred height depends on
            // how the text wraps at that width.
            contentRt.sizeDelta = new Vector2(contentRt.sizeDelta.x, textContent.preferredHeight);
            frameTalkBoxRt.sizeDelta = new Vector2(width2, contentRt.sizeDelta.y);
            // The row is always 682 wide; its height is the text height plus the talk box's
            // vertical offset, taken as a positive value.
            rt.sizeDelta = new Vector2(SIZE_MAX_WIDTH, contentRt.sizeDelta.y + Mathf.Abs(frameTalkBoxRt.anchoredPosition.y));
        }

        void Awake()
        {
            SetEvent();
        }

        private void SetEvent()
        {
            // The listener is added once in Awake and reads nickname when clicked, so it always
            // reports the latest message shown.
            btnReport.onClick.AddListener(() =>
            {
                ChatReportEvent?.Invoke(nickname);

                SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
            });
        }
    }
}
