namespace TordeTec
{
    /// <summary>
    /// Reply of POST /progress/select: the stage and difficulty the server holds as selected,
    /// whether or not it accepted the request.
    /// </summary>
    public sealed class SelectResult
    {
        public int selectedStage;
        public int selectedDifficulty;
    }
}
