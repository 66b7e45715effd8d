/*
 * Shows the guild window in one of three states: a lock notice when the player's best league is
 * below the admission limit, a page for players with no guild, or a member page with guild info,
 * member rows and active buff slots. updateItemList is the single full refresh: it runs on enable,
 * on the listed success packets and on guild buff changes, picks the page, and for members calls
 * updateGuildInfo and updateMemberList. Member rows are created on demand and reused. Each row's
 * buttons capture the row number, so click handlers read Guild.MemberList at that position again
 * when clicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameStruct;
using FreeNet;

namespace TordeTec
{
	public class GuildPopup : PopupBase
	{
		/// <summary>
		/// References to one instantiated member row, looked up once by child name so the row can
		/// be refilled without searching again.
		/// </summary>
		private class ItemWidget
		{
			public GameObject parent;
			public TextMeshProUGUI grade;
			public TextMeshProUGUI level;
			public TextMeshProUGUI userName;
			public TextMeshProUGUI attendanceDate;		// 출석 날짜

			public Button attendanceBtn;
			public Button manageBtn;
		}
		public Button btnExit;
     	/// <summary>
     	/// Only grows: rows are never destroyed, and rows beyond the current member count are
     	/// hidden instead.
     	/// </summary>
     	private List<GuildPopup.ItemWidget>		itemList;
     	public GameObject	memberScrollView;

		public GameObject title;
		public GameObject	guildCharacter;				// 대리인
		public GameObject	nonMemberPage;
		public GameObject	memberPage;
		public TextMeshProUGUI	characterTalk;


		public Button	btnCreateGuild;			// 길드 생성하기 버튼
		public Button	btnJoinGuild;			// 길드 가입신청 목록 보기 버튼
		public Button	btnConfirmInvitation;	// 가입초대장 확인하기 버튼

		public Image 	locked;
		public TextMeshProUGUI	openCondition;

		public Image	guildMark;
		public TextMeshProUGUI	guildName;
		public TextMeshProUGUI	memberCount;
		
		public Button	noticeBtn;
		public Button	guildManagementBtn;
		public Button	guildBuffBtn;
		public GameObject[] guildBuffList;
		public TextMeshProUGUI	guildBuffTry;

		public GameObject	guildCreationPopup;
		public GameObject	guildManagementPopup;
		public GameObject	guildMemberManagementPopup;
		public GameObject	guildInvitationPopup;
		public GameObject	guildListPopup;
		public GameObject	guildBuffPopup;

		private GuildCreationPopup			guildCreation;
		private GuildManagementPopup		guildManagement;
		private GuildMemberManagementPopup	guildMemberManagement;
		private GuildInvitationPopup		guildInvitation;
		private GuildListPopup				guildList;

		private void Awake()
		{
			// The handlers are registered on static events and removed in OnDestroy; without that,
			// the events would keep calling into a destroyed popup.
			ProcessPacket.RecvSuccessPacketEvent += processPacket;

			Player.GuildAttendanceRewardChangedEvent += updateMemberList;
			Guild.GuildBuffChangedEvent += updateItemList;

			btnExit.onClick.AddListener(() => {Hide(false); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_EFFECT_POPUP");});
			itemList = new List<ItemWidget>();

			btnCreateGuild.onClick.AddListener(() => { guildCreationPopup.SetActive(true); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});
			btnJoinGuild.onClick.AddListener(() => { guildListPopup.SetActive(true); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});
			btnConfirmInvitation.onClick.AddListener(() => { guildInvitationPopup.SetActive(true); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});
			
			noticeBtn.onClick.AddListener(() => { showNotice(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});
			guildManagementBtn.onClick.AddListener(() => { showGuildManagement(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});
			guildBuffBtn.onClick.AddListener(() => { guildBuffPopup.SetActive(true); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});

			// The sub-popup components are cached once here; actionManage needs
			// guildMemberManagement to pass member data in before it activates that popup.
			guildCreation = guildCreationPopup.GetComponent<GuildCreationPopup>();
			guildManagement = guildManagementPopup.GetComponent<GuildManagementPopup>();
			guildMemberManagement = guildMemberManagementPopup.GetComponent<GuildMemberManagementPopup>();
			guildInvitation = guildInvitationPopup.GetComponent<GuildInvitationPopup>();
			guildList = guildListPopup.GetComponent<GuildListPopup>();
		}

		void OnDestroy()
		{
			ProcessPacket.RecvSuccessPacketEvent -= processPacket;
			Player.GuildAttendanceRewardChangedEvent -= updateMemberList;
			Guild.GuildBuffChangedEvent -= updateItemList;
		}

		/// <summary>
		/// Registration and refresh run on every enable, not just the first, so a reopened popup
		/// shows current guild state; registration is skipped if no PopupManager exists.
		/// </summary>
		public override void OnEnable()
		{
			// 자신을 팝업에 등록
			if (null != SingletonObject<PopupManager>.Instance)
				SingletonObject<PopupManager>.Instance.AddPopup(this);

			updateItemList();
		}

		/// <summary>
		/// The packet body is not read: each listed protocol triggers a full refresh from the Guild
		/// and Player singletons, and only GUILD_LEAVE_RES shows a notification first.
		/// </summary>
		private void processPacket(PROTOCOL protocol, CPacket msg)
		{
			switch (protocol)
			{
			case PROTOCOL.GUILD_INFO_NOTIFY:
			case PROTOCOL.GUILD_ADMIN_SET_NOTIFY:
			case PROTOCOL.GUILD_LEAGUE_UPDATE_NOTIFY:
			case PROTOCOL.GUILD_SEND_TO_MATCH_REMAIN_COUNT:
			case PROTOCOL.GUILD_ATTENDANCE_RES:
			case PROTOCOL.RULE_SERVER_CHANGE:
			case PROTOCOL.RES_FIND_GUILD:
			case PROTOCOL.GUILD_BUFF_CHANGE_NOTIFY:
			case PROTOCOL.GUILD_BUFF_GIFT_RES:
				updateItemList();
				break;
			case PROTOCOL.GUILD_LEAVE_RES:
				{
					Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_LEAVE_OK"));
					updateItemList();
				}
				break;
			case PROTOCOL.GUILD_JOIN_RES:
			case PROTOCOL.GUILD_JOIN_NOTIFY:
			case PROTOCOL.GUILD_CREATE_RES:
			case PROTOCOL.GUILD_DESTROY_RES:
				updateItemList();
				break;
			}
		}

		private void showNotice()
		{
			Popup.ShowOKCancel(Popup.ExpandedSize, SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_NOTICE_TITLE"), 
				SingletonObject<Guild>.Instance.GuildProp.Notice,
				TMPro.TextAlignmentOptions.Center, null, null,
				"TEXT_OK", "TEXT_CANCEL", false);
		}

		/// <summary>
		/// Only Master or SubMaster open the management popup; any other grade gets a leave
		/// confirmation whose OK sends LeaveGuildReq, and the reply comes back as GUILD_LEAVE_RES
		/// in processPacket. If the player is not in the member list, nothing happens.
		/// </summary>
		private void showGuildManagement()
		{
			GuildMemberListNotifyPacket.GuildMemberInfo info = SingletonObject<Guild>.Instance.GetMember(SingletonObject<Player>.Instance.UserNo);
			if (info == null)
				return;

			if (info.MemberProp.Grade == (byte)GuildMemberGrade.Master || info.MemberProp.Grade == (byte)GuildMemberGrade.SubMaster)
			{
				guildManagementPopup.SetActive(true);
			}
			else
			{
				Popup.ShowOKCancel(Popup.DefaultSize, SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_LEAVE_TITLE"), SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_LEAVE_DESC"),
					TMPro.TextAlignmentOptions.Center, () => {
					SendPacket.Guild.LeaveGuildReq();
				}, null,
				"TEXT_OK", "TEXT_CANCEL", true);
			}
		}

		private void updateGuildInfo()
		{
			GuildProperty prop = SingletonObject<Guild>.Instance.GuildProp;

			GuildEmblemData emblemData = SingletonObject<DataGame>.Instance.CommonData.GetGuildEmblemData(prop.EmblemId);

			if (emblemData != null)
			{
				guildMark.sprite = SingletonObject<ResourceManager>.Instance.GetSpriteFromAtlas("UI_GuildMark", emblemData.IconName);
			}
			
			guildName.text = prop.GuildName;

			// If no level data is found, memberCount keeps its previous text. Example: 12 members
			// with MaxMember 30 formats the count text with 12 and 30.
			GuildLevelData levelData = SingletonObject<DataGame>.Instance.CommonData.GetGuildLevelData(prop.GuildLevel);
			if (levelData != null)
			{
				memberCount.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_GUILD_MEMBER_COUNT", SingletonObject<Guild>.Instance.MemberList.Count, levelData.MaxMember);
			}
		}

		/// <summary>
		/// Also called directly by the attendance reward event, which skips the page choice in
		/// updateItemList; the null check covers a call before Awake has created the list.
		/// </summary>
		private void updateMemberList()
		{
			if (itemList == null)
				return;

			GuildLevelData levelData = SingletonObject<DataGame>.Instance.CommonData.GetGuildLevelData(SingletonObject<Guild>.Instance.GuildProp.GuildLevel);
			
			if (levelData == null)
				return;

			// 갯수가 리스트를 가진 데이터보다 작으면 갯수를 늘림
			int index = itemList.Count;
			// Rows are topped up to the guild level's MaxMember, not the member count. Example: 20
			// rows and MaxMember 30 means index starts at 20 and rows 20 to 29 are created.
			while (itemList.Count < levelData.MaxMember)
			{
				GameObject newItem = Instantiate(SingletonObject<ResourceManager>.Instance.GetResource<GameObject>("GuildMemberItem"), this.transform);
				// Passing false keeps the prefab's local layout values under the scroll view
				// content instead of preserving its world position.
				newItem.transform.SetParent(memberScrollView.transform, false);

				itemList.Add(new ItemWidget());
				itemList[index].parent = newItem;
				itemList[index].grade = newItem.transform.Find("Grade").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[index].level = newItem.transform.Find("Level").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[index].userName = newItem.transform.Find("UserName").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[index].attendanceDate = newItem.transform.Find("LastAttendance").gameObject.GetComponent<TextMeshProUGUI>();
				itemList[index].attendanceBtn = newItem.transform.Find("Button_Attendance").gameObject.GetComponent<Button>();
				itemList[index].manageBtn = newItem.transform.Find("Button_Manage").gameObject.GetComponent<Button>();

				// The loop variable is copied so each listener keeps its own row number; capturing
				// index directly would give every listener its final value.
				int i = index;
				itemList[index].attendanceBtn.onClick.AddListener(() => { actoinAttendance(i); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});
				itemList[index].manageBtn.onClick.AddListener(() => { actionManage(i); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});

				++index;
			}

			List<GuildMemberListNotifyPacket.GuildMemberInfo> list = SingletonObject<Guild>.Instance.MemberList;
			index = 0;

			bool isLeader = SingletonObject<Guild>.Instance.IsLeader(SingletonObject<Player>.Instance.UserNo);
			// Row n is filled from MemberList[n], which actoinAttendance and actionManage rely on;
			// this needs the member count to stay within the rows built above.
			foreach (GuildMemberListNotifyPacket.GuildMemberInfo info in list)
			{
				ItemWidget item = itemList[index];

				GuildMemberGrade p_grade = (GuildMemberGrade)info.MemberProp.Grade;
				// The grade enum's name forms the text key, for example Master gives
				// TEXT_GUILD_MEMBER_GRADE_Master.
				string gradeKey = (string.Format("TEXT_GUILD_MEMBER_GRADE_{0}", p_grade.ToString()));
				item.grade.text = (string.Format("[ {0} ]", SingletonObject<DataText>.Instance.GetText(gradeKey)));
				item.level.text = SingletonObject<DataGame>.Instance.GetLeagueName(info.LeagueId);
				item.userName.text = info.UserName;
				item.attendanceDate.text = string.Format("{0}: {1}", SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_MEMBER_ATTENDANCE"), info.MemberProp.AttendanceDate.ToString("yyyy-MM-dd HH:mm:ss"));

				if (info.MemberProp.UserNo == SingletonObject<Player>.Instance.UserNo) // 참여 열람 버튼
				{
					item.attendanceBtn.gameObject.SetActive(true);

					// The attendance button stays visible on the player's own row but is clickable
					// only while the GuildAttendance quota value is above zero.
					ContentQuotaProperty quotaProp = SingletonObject<Player>.Instance.Storage.GetContentQuota(ContentQuotaType.GuildAttendance);
					
					if (quotaProp.Value > 0)
					{
						item.attendanceBtn.interactable = true;
					}
					else
					{
						item.attendanceBtn.interactable = false;
					}
				}
				else
				{
					item.attendanceBtn.gameObject.SetActive(false);

					// 길드장(서브)의 경우 맴버를 관리할 수 있도록 버튼 활성화
					if (isLeader)
					{
						item.manageBtn.gameObject.SetActive(true);
					}
					else
					{
						item.manageBtn.gameObject.SetActive(false);
					}
				}

				item.parent.SetActive(true);
				index++;
			}

			// Leftover rows are hidden. Example: 12 members and 30 rows hides rows 12 to 29.
			for (var i = index; i<itemList.Count; ++i)
			{
				itemList[i].parent.SetActive(false);
			}
		}

		/// <summary>
		/// The row still being in range and still being the player's own is checked again, because
		/// MemberList may have changed since the row was drawn.
		/// </summary>
		private void actoinAttendance(int index)
		{
			if (SingletonObject<Guild>.Instance.MemberList.Count <= index)
				return;

			if (SingletonObject<Guild>.Instance.MemberList[index].MemberProp.UserNo != SingletonObject<Player>.Instance.UserNo)
				return;

			SingletonObject<Player>.Instance.GiveGuildAttendanceReward();
		}
		/// <summary>
		/// Leadership is checked again at click time, then the member's number and grade are handed
		/// to the management popup before it is shown.
		/// </summary>
		private void actionManage(int index)
		{
			if (SingletonObject<Guild>.Instance.IsLeader(SingletonObject<Player>.Instance.UserNo) == false)
				return;
			
			if (SingletonObject<Guild>.Instance.MemberList.Count <= index)
				return;

			GuildMemberListNotifyPacket.GuildMemberInfo info = SingletonObject<Guild>.Instance.MemberList[index];
			guildMemberManagement.SetData(info.MemberProp.UserNo, (GuildMemberGrade)info.MemberProp.Grade);
			
			guildMemberManagementPopup.SetActive(true);
		}

		/// <summary>
		/// Order matters: the lock check returns before the page choice and the buff slots, so a
		/// locked player sees neither.
		/// </summary>
		private void updateItemList()
		{
			PropertyStorage storage = SingletonObject<Player>.Instance.Storage;
			
			// 조건에 따른 표시
			CommonData cdata = SingletonObject<DataGame>.Instance.CommonData;
			// The rule value is cast to a league id. Example: a limit of 5 with a MaxLeagueId of 4
			// shows the lock and the condition text for league 5.
			int limitLeagueId = (int)SingletonObject<DataGame>.Instance.CommonData.GetRuleServer("LEAGUE_LIMIT_FOR_GUILD_ADMISSION");
			
			if (SingletonObject<Player>.Instance.MaxLeagueId < limitLeagueId)
			{
				locked.gameObject.SetActive(true);
				openCondition.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_SPECIAL_OPEN_CONDITION", SingletonObject<DataGame>.Instance.GetLeagueName(limitLeagueId), SingletonObject<Player>.Instance.GetLeagueScore(limitLeagueId));
				return;
			}
			else
			{
				locked.gameObject.SetActive(false);

				// 길드 회원상태에 따라 화면 출력
				if (storage.UserProp.GuildNo > 0)
				{
					guildCharacter.SetActive(false);
					nonMemberPage.SetActive(false);

					title.SetActive(true);
					memberPage.SetActive(true);

					updateGuildInfo();
					updateMemberList();
				}
				else
				{
					characterTalk.text = SingletonObject<DataText>.Instance.GetTextValue("TEXT_GUILD_MANAGER_INTRODUCTION", SingletonObject<Player>.Instance.UserName);

					guildCharacter.SetActive(true);
					nonMemberPage.SetActive(true);

					title.SetActive(false);
					memberPage.SetActive(false);
				}
			}

			// 길드 혈맹 시설 보유량
			
			List<GuildBuffData> guildBuffDatas = cdata.GetGuildBuffDatas();

			// Expiry is compared against server time, not the device clock.
			DateTime curTime = SingletonObject<DataServer>.Instance.GetServerTime();
			int index = 0;
			bool ex = false;
			// 길드 혈망 시설 UI
			foreach (GameObject buff in guildBuffList)
			{
				buff.SetActive(false);
			}

			ex = false;
			// Slot guildBuffList[n] stands for the n-th entry of GetGuildBuffDatas. It is shown
			// when the guild holds that buff and the buff has not expired; index advances even
			// when no buff is held, so the slots stay aligned.
			foreach (GuildBuffData guildBuff in guildBuffDatas)
			{
				GuildBuffProperty prop = SingletonObject<Guild>.Instance.GetGuildBuff(guildBuff.Id);

				if (prop != null)
				{
					if (true == (curTime < prop.BuffExpiredTime))
					{
						guildBuffList[index].SetActive(true);
						ex = true;
					}
				}

				index++;
			}

			// 길드 혈맹 시설 체험 가능?
			if (ex == false)
			{
				guildBuffTry.gameObject.SetActive(true);
			}
			else
			{
				guildBuffTry.gameObject.SetActive(false);
			}
		}
	}
}
