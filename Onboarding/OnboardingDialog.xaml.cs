/*
 * Shrinks the dialog on load by the monitor's DPI scale factor and keeps it centred where it was.
 */
using System.Windows;

namespace Onboarding
{
    /// <summary>
    /// Interaction logic for OnboardingDialog.xaml
    /// </summary>
    public partial class OnboardingDialog : Window
    {
        public OnboardingDialog()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Monitor's scaling
            var scaling = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
            if (scaling != 1.0)
            {
                var originWidth = Width;
                var originHeight = Height;
                // The 2 units are left unscaled, so a width of 402 at scaling 2.0 becomes 400 / 2
                // + 2 = 202.
                Width = (Width - 2) / scaling + 2;
                Height = (Height - 2) / scaling + 2;
                // This shifts the window by half the size it lost, e.g. (402 - 202) / 2 = 100, so
                // it keeps its centre.
                Top += (originHeight - Height) / 2;
                Left += (originWidth - Width) / 2;
            }
        }
    }
}
