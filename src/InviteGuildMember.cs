/*
 * Lets a guild Master or SubMaster invite a user by typing a name. Confirming checks the grade
 * locally, ignores empty input and sends InviteGuildReq. A success reply clears the field and
 * notifies the player. Any failure except a missing user also clears it, so a nonexistent name
 * stays in the field to be corrected. Packet handlers are added in Start and removed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameStruct;

namespace TordeTec
{
	public class InviteGuildMember : MonoBehaviour
	{
		public TextMeshProUGUI	descText;
		public TextMeshProUGUI	placeholderText;
		public TMP_InputField	inputField;
		public Button			confirmBtn;

		void Start()
		{
			ProcessPacket.RecvSuccessPacketEvent += processPacket;
			ProcessPacket.RecvFailPacketEvent += RecvFailPacketHandler;

			confirmBtn.onClick.AddListener(() => { confirmAction(); SingletonObject<SoundManager>.Instance.PlaySFX("SOUND_SFX_BUTTON");});

			descText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_INVITE_USER_DESC");
			placeholderText.text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_INVITE_USER_DESC_2");
			confirmBtn.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_MANAGEMENT_MENU_3");
		}

		void OnDestroy()
		{
			ProcessPacket.RecvSuccessPacketEvent -= processPacket;
			ProcessPacket.RecvFailPacketEvent -= RecvFailPacketHandler;
		}

		void confirmAction()
		{
			GameStruct.GuildMemberListNotifyPacket.GuildMemberInfo info = SingletonObject<Guild>.Instance.GetMember(SingletonObject<Player>.Instance.UserNo);
			// A null result means the player is not in the member list and gets the same
			// no-authority notice as an ordinary member.
			if (info == null || (info.MemberProp.Grade != (byte)GameStruct.GuildMemberGrade.Master && info.MemberProp.Grade != (byte)GameStruct.GuildMemberGrade.SubMaster))
			{
				Popup.Notification(SingletonObject<DataText>.Instance.GetText("COMMON_GUILD_FAIL_NO_AUTHORITY"));
				return;
			}

			if (inputField.text.Length < 1)
				return;

			SendPacket.Guild.InviteGuildReq(inputField.text);
		}

		void processPacket(PROTOCOL protocol, FreeNet.CPacket msg)
		{
			switch (protocol)
			{
			case PROTOCOL.FIND_GUILD_INVITE_USER_RES:
				inputField.text = "";
				Popup.Notification(SingletonObject<DataText>.Instance.GetText("TEXT_GUILD_INVITE_USER_OK"));
				break;
			}
		}

		void RecvFailPacketHandler(PACKET_RESULT result)
		{
			if (result == PACKET_RESULT.PACKET_RESULT_USER_NOT_EXIST)
			{
				return;
			}

			inputField.text = "";
		}
	}
}
