namespace DialogComponent
{
    /// <summary>
    /// Links a dialog's view model to its window: the view model closes the window through
    /// Dialog and leaves what the user chose in DialogCallbackResult.
    /// </summary>
    public class DialogServiceComponent
    {
        public IDialog Dialog { get; set; }

        public object DialogCallbackResult { get; set; }
    }

    /// <summary>
    /// A dialog window; setting DialogResult closes it.
    /// </summary>
    public interface IDialog
    {
        bool? DialogResult { get; set; }
    }
}
