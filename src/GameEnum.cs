namespace GameEnum
{
    // Text keys looked up by their names (DataText.GetText(key.ToString())).
    public enum message_text
    {
        TEXT_CHAT_REPORT_TITLE,
        TEXT_CHAT_REPORT_DESC,
        TEXT_CHAT_REPORT_NICKNAME,
        TEXT_NOTIFICATION_CREATE_USER_WRONG_NAME,
    }
}
