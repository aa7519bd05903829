// Stand-in for Microsoft.Windows.Shell.SystemCommands (the Microsoft.Windows.Shell library is not
// served here): hands on to the framework's System.Windows.SystemCommands.
using System.Windows.Input;

namespace Microsoft.Windows.Shell
{
    public static class SystemCommands
    {
        public static RoutedCommand MinimizeWindowCommand
        {
            get { return System.Windows.SystemCommands.MinimizeWindowCommand; }
        }

        public static RoutedCommand CloseWindowCommand
        {
            get { return System.Windows.SystemCommands.CloseWindowCommand; }
        }
    }
}
