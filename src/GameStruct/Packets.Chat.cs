/*
 * Field-only message shapes for chat: a request carrying a line plus optional item details, a
 * notify carrying a batch of lines, a report that names a user, and failures reduced to a
 * PACKET_RESULT.
 */
using System.Collections.Generic;

namespace GameStruct
{
    // Chat packets. The lines themselves are GameStruct.Chat (Other.Misc.cs).

    public class ChatReqPacket
    {
        public ChatType Type;
        public SystemMsgType SystemMsgType;
        public ItemGrade ItemGrade;
        public string Message;
        public int DataId;
        public int TranscendenceLevel;
        public int EnhancementStep;
        public int Page;
    }

    public class ChatNotifyPacket
    {
        public List<Chat> ChatList;
    }

    public class ChatFailResPacket
    {
        public PACKET_RESULT Result;
    }

    public class ReportChatViolationReq
    {
        public string UserName;
    }

    public class ReportChatViolationFailRes
    {
        public PACKET_RESULT Result;
    }
}
