// Stand-in for Hardcodet.NotifyIcon.Wpf (WPF tray icon control). Not the real library: it shows no
// icon in the shell's notification area, which is part of the host; it keeps the icon, tooltip and
// click command it is given and writes balloon tips to the trace output.

using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The symbol shown beside a balloon tip.
    /// </summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// A tray icon. Its properties are plain CLR properties, so they can be set from any thread.
    /// </summary>
    public class TaskbarIcon : FrameworkElement
    {
        /// <summary>
        /// The text shown when the pointer rests on the icon.
        /// </summary>
        public string ToolTipText { get; set; }

        /// <summary>
        /// The picture shown in the tray.
        /// </summary>
        public System.Drawing.Icon Icon { get; set; }

        /// <summary>
        /// The command run when the icon is clicked with the left button.
        /// </summary>
        public ICommand LeftClickCommand { get; set; }

        /// <summary>
        /// Shows a balloon tip. With no tray to show it in, the tip goes to the trace output.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            Trace.WriteLine("[" + symbol + "] " + title + ": " + message, "TaskbarIcon");
        }
    }
}
