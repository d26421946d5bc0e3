using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for ToastNotifications.xaml
    /// </summary>
    public partial class ToastNotifications : Window
    {
        private const byte MAX_NOTIFICATIONS = 4;    // maximum number of notifications to display at once
        public Notifications Notifications = new Notifications();
        private readonly Notifications buffer = new Notifications();
        private int count = 0;

        public ToastNotifications()
        {
            InitializeComponent();

            NotificationsControl.DataContext = Notifications;
        }

        public void AddNotification(Notification notification)
        {
            // IDs are unique per window and let the visibility handler find the bound item.
            notification.ID = count++;

            // Alerts that arrive while disabled are not kept.
            if(!AppInfo.Instance.ShowNotifications)
            {
                Hide();
                return;
            }

            if(Notifications.Count + 1 > MAX_NOTIFICATIONS)
            {
                buffer.Add(notification);
            }
            else
            {
                Notifications.Add(notification);
            }

            if (Notifications.Count > 0 && !this.IsActive)
            {
                // Pins the window to the screen's top-left corner before showing.
                Left = Top = 0;
                Show();
            }
        }

        public void RemoveNotification(Notification notification)
        {
            if (Notifications.Contains(notification))
            {
                Notifications.Remove(notification);
            }

            // Promotes the oldest waiting alert, keeping arrival order and at most four shown.
            if (buffer.Count > 0 && Notifications.Count < MAX_NOTIFICATIONS)
            {
                Notifications.Add(buffer[0]);
                buffer.RemoveAt(0);
            }

            if(Notifications.Count < 1)
            {
                Hide();
            }
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
        }

        private void NotificationWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A toast leaves when its grid is hidden after a few seconds, not when it is shown.
            if ((bool)e.NewValue)
            {
                return;
            }

            Grid element = sender as Grid;

            // Looks up the item by ID, so this yields null once it has left Notifications;
            // RemoveNotification then removes nothing and promotes only into a free place.
            RemoveNotification(Notifications.SingleOrDefault(n => n.ID == (element.Tag as Notification).ID));
        }

        private async void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(!MainWindow.Instance.IsVisible)
            {
                MainWindow.Instance.Show();
                MainWindow.Instance.Activate();
            }

            string number = ((Notification)(sender as FrameworkElement).Tag).Contact.ContactValue;
            // An alert has no contact value and no conversation to open.
            if (number == "")
            {
                return;
            }

            await RalriRix.ViewModels.MessagingViewModel.Instance.ShowConversation(number);
        }
    }
}
