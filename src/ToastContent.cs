namespace CtrlCTip
{
    /// <summary>
    /// What a toast shows: a title and an optional one-line summary.
    /// </summary>
    internal sealed class ToastContent
    {
        public readonly string Title, Preview;

        public ToastContent(string title, string preview) { Title = title; Preview = preview; }
    }
}
