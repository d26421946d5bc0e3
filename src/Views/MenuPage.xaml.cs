/*
 * Code-behind for a menu page bound to the shared messaging view model, whose call button starts a
 * call to the current contact.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalriRix.Calling;
using RalriRix.ViewModels;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for MenuPage.xaml
    /// </summary>
    public partial class MenuPage : Page
    {



        public MenuPage()
        {
            DataContext = MessagingViewModel.Instance;
            InitializeComponent();
        }

        private async void CallButton_Click(object sender, RoutedEventArgs e)
        {
            // With no current contact the click does nothing.
            if(MessagingViewModel.Instance.CurrentContact != null)
                await Calling.Calling.Instance.MakeCall(MessagingViewModel.Instance.CurrentContact);
        }

    }
}
