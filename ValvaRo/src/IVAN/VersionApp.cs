namespace ValvaRo.IVAN
{
    /// <summary>
    /// Plain string holder; any property never set stays null.
    /// </summary>
    public class VersionApp
    {
        public string vrsTool { get; set; }
        public string nameTool { get; set; }
        public string createTime { get; set; }
        public string copyRight { get; set; }
    }
}
