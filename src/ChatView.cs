/*
 * Builds a scrolling list of chat bubbles under ContentRect. AddMessage and AddSystemMessage each
 * keep at most 25 tracked entries, create a bubble from a prefab and size it with forced layout
 * rebuilds. Each then scrolls to the end after a short delay when the view was already there, or
 * when the player sent the message. Consecutive user messages from the same user in the same
 * minute are grouped. A date separator is inserted when the date changes from the previous user
 * message. The report button on an incoming bubble raises the static ChatReportEvent with the
 * sender's name.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TordeTec
{
    public class ChatView : MonoBehaviour
    {
        public GameObject YellowArea;
        public GameObject WhiteArea;
        public GameObject DateArea;
        public GameObject SystemArea;
        public RectTransform ContentRect;
        public Scrollbar scrollBar;

        /// <summary>
        /// This is the last user bubble added; grouping and date separators compare against it, and
        /// system lines never replace it.
        /// </summary>
        AreaScript LastArea;
        /// <summary>
        /// areaObjectList and areaList are kept in the same order and trimmed together, so index 0
        /// is the oldest entry in both.
        /// </summary>
        List<GameObject> areaObjectList;
        List<AreaScript> areaList;
        List<GameObject> yellowAreaObjectPool, whiteAreaObjectPool;
        Coroutine scrollCoroutine;

        /// <summary>
        /// 유저 신고
        /// </summary> 
        public delegate void ChatReportHandler(string userName);
        /// <summary>
        /// The event is static, so it is shared by every ChatView; one subscription receives
        /// reports from all views.
        /// </summary>
        public static event ChatReportHandler ChatReportEvent;               

        void Awake()
        {
            areaObjectList = new List<GameObject>();
            yellowAreaObjectPool = new List<GameObject>();
            whiteAreaObjectPool = new List<GameObject>();
            areaList = new List<AreaScript>();
        }

        public void Hide()
        {
            this.gameObject.SetActive(false);
        }

        public void AddMessage(bool isSend, GameStruct.Chat chat, Texture2D picture)
        {
            // Trimming to 24 before adding keeps at most 25 entries. Only tracked bubbles are
            // removed; date separators are not in this list.
            while (25 <= areaObjectList.Count)
            {
                GameObject toRemove = areaObjectList[0];
                areaObjectList.RemoveAt(0);
                areaList.RemoveAt(0);
                Destroy(toRemove);
            }

            // Blank messages are dropped, but only after the trim above has already run.
            if (chat.Content.Trim() == "")
            {
                return;
            }

            chat.Content = chat.Content.Replace("\n", "").Replace("\r", "");
            // The view counts as "at the end" when the scrollbar value is within 0.00001 of 0, the
            // value that ScrollDelay sets.
            bool scrollBarEnd = scrollBar.value <= 0.00001f;
            GameObject Area = null;

            if (null == Area)
            {
                // Own messages use the yellow prefab and other players' messages use the white
                // one.
                Area = GameObject.Instantiate(isSend ? YellowArea : WhiteArea);
            }

            areaObjectList.Add(Area);

            AreaScript content = Area.GetComponent<AreaScript>();
            content.transform.SetParent(ContentRect.transform, false);
            // The box is first widened to 600 so the text wraps at that width. After a rebuild,
            // the box shrinks to the text's width plus 42 and the text's height.
            content.BoxRect.sizeDelta = new Vector2(600, content.BoxRect.sizeDelta.y);
            content.TextRect.GetComponent<TextMeshProUGUI>().text = chat.Content;
            content.TextRect.GetComponent<TextMeshProUGUI>().color = Color.white;
            Fit(content.BoxRect);
            content.BoxRect.sizeDelta = new Vector2(content.TextRect.sizeDelta.x + 42, content.TextRect.sizeDelta.y);
            DateTime dt = chat.ChatTime;
            // This minute-level key drives grouping, and its first 10 characters (yyyy-MM-dd)
            // drive date separators.
            content.Time = dt.ToString("yyyy-MM-dd-HH-mm");

            // A ServerNo of 0 shows just the name; otherwise the label is "[league/rank] name",
            // with rank StageRanking + 1 and the trainee text when League is not above zero.
            if (0 == chat.ServerNo)
            {
                content.User = chat.Name;
            }
            else
            {
                string ranking = SingletonObject<DataText>.Instance.GetText("TEXT_NEWBIE");
                ranking = SingletonObject<DataText>.Instance.GetTextValue("TEXT_RANK", chat.StageRanking + 1);

                string leagueName = SingletonObject<DataText>.Instance.GetText("TEXT_TRAINEE");
                if (0 < chat.League)
                {
                    GameStruct.LeagueData leagueData = SingletonObject<DataGame>.Instance.CommonData.GetLeagueByDataId(chat.League);
                    leagueName = SingletonObject<DataGame>.Instance.GetLeagueName(chat.League);
                }
                content.User = string.Format("[{0}/{1}] {2}", leagueName, ranking, chat.Name);
            }

            // Converts to a 12-hour clock: 0 becomes 12, 13–23 become 1–11 and 12 stays 12. For
            // example, 15:07 shows as "PM 3:07" and 00:05 as "AM 12:05".
            int hh = dt.Hour;
            if (dt.Hour == 0)
            {
                hh = 12;
            }
            else if (dt.Hour > 12)
            {
                hh -= 12;
            }
            // A LanguageCode of 0 selects the Korean marker and any other code selects AM/PM;
            // hours of 12 and above count as afternoon.
            string ampm = SingletonObject<Player>.Instance.UserProperty.LanguageCode == 0 ? (dt.Hour >= 12 ? "오후 " : "오전 ") : (dt.Hour >= 12 ? "PM " : "AM ");
            content.TimeText.text = ampm + hh.ToString() + ":" + dt.Minute.ToString("D2");

            // When the same user posts again in the same minute, the earlier bubble loses its time
            // text and the new one hides its tail, avatar and name, so one time shows per run.
            bool frontDuplicate = LastArea != null && LastArea.Time == content.Time && LastArea.User == content.User;

            if (frontDuplicate)
            {
                LastArea.TimeText.text = "";
            }

            content.Tail.SetActive(!frontDuplicate);

            if (!isSend)
            {
                content.UserImage.gameObject.SetActive(!frontDuplicate);
                content.CharacterAppearance.gameObject.SetActive(!frontDuplicate);
                content.UserText.gameObject.SetActive(!frontDuplicate);
                content.UserText.text = content.User;

                // A league icon is set only when League is above zero; otherwise the prefab's
                // sprite stays.
                if (0 < chat.League)
                {
                    GameStruct.LeagueData leagueData = SingletonObject<DataGame>.Instance.CommonData.GetLeagueByDataId(chat.League);
                    content.CharacterAppearance.GetComponent<Image>().sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_LeagueIcon", leagueData.IconImg);
                }

                // if last area, then skip
                if (!frontDuplicate)
                {
                    // Only the first bubble of a run gets a report listener; the lambda captures
                    // chat, so it reports that message's sender name.
                    content.ReportBtn.onClick.AddListener(() =>
                    {
                        ChatReportEvent?.Invoke(chat.Name);

                        SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");
                    });
                }
            }
            else
            {
                content.UserText.gameObject.SetActive(!frontDuplicate);
                content.UserText.text = content.User;
            }

            // new date
            if (LastArea != null && LastArea.Time.Substring(0, 10) != content.Time.Substring(0, 10))
            {
                // The first message gets no separator because LastArea is null then. The separator
                // is created as the last child and moved one index back, so it sits just before
                // the new bubble.
                Transform date = GameObject.Instantiate(DateArea).transform;
                date.SetParent(ContentRect.transform, false);
                date.SetSiblingIndex(date.GetSiblingIndex() - 1);
                string dayOfWeek = "";
                switch (dt.DayOfWeek)
                {
                    case DayOfWeek.Sunday:
                        dayOfWeek = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SUNDAY");
                        break;
                    case DayOfWeek.Monday:
                        dayOfWeek = SingletonObject<DataText>.Instance.GetTextValue("TEXT_MONDAY");
                        break;
                    case DayOfWeek.Tuesday:
                        dayOfWeek = SingletonObject<DataText>.Instance.GetTextValue("TEXT_TUESDAY");
                        break;
                    case DayOfWeek.Wednesday:
                        dayOfWeek = SingletonObject<DataText>.Instance.GetTextValue("TEXT_WEDNESDAY");
                        break;
                    case DayOfWeek.Thursday:
                        dayOfWeek = SingletonObject<DataText>.Instance.GetTextValue("TEXT_THURSDAY");
                        break;
                    case DayOfWeek.Friday:
                        dayOfWeek = SingletonObject<DataText>.Instance.GetTextValue("TEXT_FRIDAY");
                        break;
                    case DayOfWeek.Saturday:
                        dayOfWeek = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SATURDAY");
                        break;
                }

                date.GetComponent<AreaScript>().DateText.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_DATE", dt.Year, dt.Month, dt.Day) + " " + dayOfWeek;
            }

            // Rebuilding the bubble, then its row, then the content makes the content size include
            // the new row before any scrolling happens.
            Fit(content.BoxRect);
            Fit(content.AreaRect);
            Fit(ContentRect);
            LastArea = content;
            areaList.Add(content);

            // An incoming message while the player is scrolled up leaves the view where it is; the
            // player's own messages always scroll to the end.
            if (!isSend && !scrollBarEnd)
            {
                return;
            }

            // Any pending scroll is stopped, so only one delayed scroll is waiting at a time.
            if (scrollCoroutine != null)
            {
                StopCoroutine(scrollCoroutine);
            }
            scrollCoroutine = StartCoroutine(ScrollDelay(0.03f));
        }

        public void AddSystemMessage(GameStruct.Chat chat)
        {
            while (25 <= areaObjectList.Count)
            {
                GameObject toRemove = areaObjectList[0];
                areaObjectList.RemoveAt(0);
                areaList.RemoveAt(0);
                Destroy(toRemove);
            }

            if (chat.Content.Trim() == "")
            {
                return;
            }

            chat.Content = chat.Content.Replace("\n", "").Replace("\r", "");
            bool scrollBarEnd = scrollBar.value <= 0.00001f;
            GameObject Area = null;


            Area = GameObject.Instantiate(SystemArea);

            areaObjectList.Add(Area);

            AreaScript content = Area.GetComponent<AreaScript>();
            content.transform.SetParent(ContentRect.transform, false);
            // System lines are 1000 wide and colored by item grade. They skip grouping and date
            // separators and do not replace LastArea.
            content.BoxRect.sizeDelta = new Vector2(1000, content.BoxRect.sizeDelta.y);
            content.TextRect.GetComponent<TextMeshProUGUI>().text = chat.Content;
            content.TextRect.GetComponent<TextMeshProUGUI>().color = SingletonObject<DataGame>.Instance.GetGradeColor(chat.ItemGrade);
            Fit(content.BoxRect);
            Fit(content.AreaRect);
            Fit(ContentRect);

            areaList.Add(content);

            if (!scrollBarEnd)
            {
                return;
            }

            if (scrollCoroutine != null)
            {
                StopCoroutine(scrollCoroutine);
            }
            scrollCoroutine = StartCoroutine(ScrollDelay(0.03f));
        }

        void Fit(RectTransform Rect)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(Rect);
        }

        /// <summary>
        /// Waits for startDelay seconds, 0.03 at both call sites, then sets the scrollbar to 0.
        /// </summary>
        IEnumerator ScrollDelay(float startDelay)
        {
            yield return new WaitForSeconds(startDelay);
            scrollBar.value = 0;
        }
    }
}
