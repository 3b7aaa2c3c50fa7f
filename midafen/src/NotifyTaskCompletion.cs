namespace midafen
{
    /// <summary>
    /// A task whose result a view binds to (the type of NodePageViewModel.HtmlContent).
    /// </summary>
    public sealed class NotifyTaskCompletion<TResult>
    {
    }
}
