// Stand-in for WPF's Application (PresentationFramework), loaded beside the programs in place of
// WPF, which does not run here: there is no application, so Current is null and the engine takes
// its direct path instead of the UI dispatcher.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current => null;

        public Dispatcher Dispatcher => Dispatcher.CurrentDispatcher;
    }
}
