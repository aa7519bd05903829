// Stand-in for NewChrome's CaptionButtons (the NewChrome library is not served here): a minimise and
// a close button that carry the system commands and report clicks through ButtonClick. The windows'
// ButtonClick handlers do the minimising and closing.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NewChrome
{
    public class CaptionButtons : StackPanel
    {
        public static readonly RoutedEvent ButtonClickEvent = EventManager.RegisterRoutedEvent(
            "ButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CaptionButtons));

        public event RoutedEventHandler ButtonClick
        {
            add { AddHandler(ButtonClickEvent, value); }
            remove { RemoveHandler(ButtonClickEvent, value); }
        }

        public CaptionButtons()
        {
            Orientation = Orientation.Horizontal;
            AddButton("_", Microsoft.Windows.Shell.SystemCommands.MinimizeWindowCommand);
            AddButton("X", Microsoft.Windows.Shell.SystemCommands.CloseWindowCommand);
        }

        private void AddButton(string content, RoutedCommand command)
        {
            // The binding keeps the button enabled; the command itself does nothing here.
            CommandBindings.Add(new CommandBinding(command, (s, e) => { }, (s, e) => e.CanExecute = true));
            var button = new Button { Content = content, Command = command, MinWidth = 24 };
            button.Click += (s, e) => RaiseEvent(new RoutedEventArgs(ButtonClickEvent, button));
            Children.Add(button);
        }
    }
}
