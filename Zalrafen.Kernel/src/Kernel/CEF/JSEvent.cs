namespace Zalrafen.Kernel.CEF
{
    /// <summary>
    /// An event a page's script fired through the "zalrafen" object (WebView3.PollJSEvent): its
    /// name and, when the script passed an integer, that code.
    /// </summary>
    public class JSEvent
    {
        public string Name;
        /// <summary>1 when <see cref="EventCode"/> holds the code the script passed, else 0.</summary>
        public int HasEventCode;
        public int EventCode;
    }
}
