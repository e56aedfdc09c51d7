// Stand-in for WPF's Visibility (PresentationCore), loaded beside the programs in place of WPF,
// which does not run here: the storage browser's view model sets it for the window's buttons.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
