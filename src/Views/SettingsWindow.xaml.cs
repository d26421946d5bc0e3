/*
 * Runs the settings window. A TabControlContext holding the chosen bubble brushes, area code and
 * tab index is bound together with the AppInfo singleton to the tab control. Combo box selections
 * and brushes reach AppInfo and are saved only when Confirm is clicked. The password and
 * phone-number panels open and close inside the window, and visual states mark their validation
 * errors. Closing only hides the window, so one instance and its state are reused.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Media;

using RalriRix.API;

using DirectShowLib;
using WPFMediaKit.DirectShow.Controls;
using System.ComponentModel;

namespace RalriRix.Views
{
  /// <summary>
  /// Interaction logic for SettingsWindow.xaml
  /// </summary>
  public partial class SettingsWindow : Window
  {
    public delegate void SupportClickedHandler(object sender, EventArgs args);

    /// <summary>
    /// Shared by the radio buttons, the phone-number panel and Confirm; it is bound to the tab
    /// control through DataModel.
    /// </summary>
    private TabControlContext tabContext;

    public SettingsWindow()
    {
      tabContext = new TabControlContext
      {
        SelectedBackgroundBrush = (SolidColorBrush)App.Current.Resources["OutgoingMessageBackgroundBrush"],
        SelectedForegroundBrush = (SolidColorBrush)App.Current.Resources["OutgoingMessageForegroundBrush"]
      };
      // The combo boxes exist only after InitializeComponent, so their ItemsSource assignments
      // must come after it.
      InitializeComponent();

      CallSoundComboBox.ItemsSource = RalriRix.Resources.Sounds.Ringtones;
      MessageSoundComboBox.ItemsSource = RalriRix.Resources.Sounds.NotificationSounds;
      CameraComboBox.ItemsSource = MultimediaUtil.VideoInputDevices;

      //Set the data context once everything else has been set
      TabControl.DataContext = new DataModel<TabControlContext, AppInfo>(this.tabContext, AppInfo.Instance);
      //Set the selected radio button according to the last save
      foreach (RadioButton rb in this.ColorSelector.Children)
      {
        // Colors are compared rather than brush references because the resource brush and each
        // button's brush are separate objects. The first match is checked; if no button's color
        // matches, none is checked.
        if (((SolidColorBrush)rb.Background).Color == this.tabContext.SelectedBackgroundBrush.Color)
        {
          rb.IsChecked = true;
          break;
        }
      }
    }

    public event SupportClickedHandler OnSupportClicked;

    /// <summary>
    /// Opens the support page with the shell's default handler, then raises OnSupportClicked with
    /// the same sender.
    /// </summary>
    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
      Process.Start("https://www.messenger-help.example/support");

      OnSupportClicked(sender, new EventArgs());
    }

    private async void LogoutButton_Clicked(object sender, RoutedEventArgs e)
    {
      await Sessions.Logout();

      new AuthenticateWindow().Show();

      // The flag is set to false before Close, so it is already in place when the main window
      // handles its closing.
      MainWindow.Instance.UserClosedWindow = false;
      MainWindow.Instance.Close();
      this.Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    /// <summary>
    /// Each "as" cast yields null when nothing is selected or the item has another type. The
    /// brushes come from tabContext, which the radio buttons update. The final Close is turned into
    /// a hide by Window_Closing.
    /// </summary>
    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
      AppInfo.Instance.Microphone = this.MicrophoneComboBox.SelectedItem as AppInfo.HardwareDevice;
      AppInfo.Instance.WebCam = this.CameraComboBox.SelectedItem as DsDevice;
      AppInfo.Instance.NotificationSound = this.MessageSoundComboBox.SelectedItem as RalriRix.Resources.Sounds.SoundEntry;
      AppInfo.Instance.Ringtone = this.CallSoundComboBox.SelectedItem as RalriRix.Resources.Sounds.SoundEntry;
      AppInfo.Instance.OutgoingMessageBackgroundBrush = this.tabContext.SelectedBackgroundBrush;
      AppInfo.Instance.OutgoingMessageForegroundBrush = this.tabContext.SelectedForegroundBrush;
      AppInfo.Instance.Save();

      this.Close();
    }

    private void CancelPasswordButton_Click(object sender, RoutedEventArgs e)
    {
      this.PasswordGrid.Visibility = Visibility.Hidden;
      this.OldPassword.Password = "";
      this.NewPassword.Password = "";
      this.ConfirmPassword.Password = "";
      VisualStateManager.GoToState(this.OldPassword, "ValidationNormal", true);
      VisualStateManager.GoToState(this.ConfirmPassword, "ValidationNormal", true);
    }

    private async void ConfirmPasswordButton_Click(object sender, RoutedEventArgs e)
    {
      // The mismatch is caught locally before any server call. For example, "abc" against "abd"
      // shows ConfirmError and returns.
      if (this.NewPassword.Password != this.ConfirmPassword.Password)
      {
        VisualStateManager.GoToState(this.ConfirmPassword, "ValidationInvalid", true);
        this.ConfirmError.Visibility = Visibility.Visible;
        return;
      }

      // An HttpRequestException leaves this false, so a network failure shows the same error as a
      // wrong old password.
      bool was_successful = false;
      try
      {
        was_successful = await Constants.ChangePassword(this.OldPassword.Password, this.NewPassword.Password);
      }
      catch (HttpRequestException) { }

      // On success the fields are cleared, but the validation states are left as they are.
      if (was_successful)
      {
        this.PasswordGrid.Visibility = Visibility.Hidden;
        this.OldPassword.Password = "";
        this.NewPassword.Password = "";
        this.ConfirmPassword.Password = "";
      }
      else
      {
        VisualStateManager.GoToState(this.OldPassword, "ValidationInvalid", true);
        this.OldError.Visibility = Visibility.Visible;
      }
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
      this.PasswordGrid.Visibility = Visibility.Visible;
    }

    private void Password_Changed(object sender, RoutedEventArgs e)
    {
      // Resets only the edited box. Edits to the new or confirm box hide ConfirmError; edits to
      // any other box hide OldError.
      PasswordBox box = (PasswordBox)e.OriginalSource;
      VisualStateManager.GoToState(box, "ValidationNormal", true);
      if (box == this.ConfirmPassword || box == this.NewPassword)
      {
        this.ConfirmError.Visibility = Visibility.Hidden;
        return;
      }
      this.OldError.Visibility = Visibility.Hidden;
    }

    private void RadioButton_Checked(object sender, RoutedEventArgs e)
    {
      // Both brushes come from the same button, so the background and foreground stay paired.
      // Nothing is persisted until Confirm.
      this.tabContext.SelectedBackgroundBrush = (SolidColorBrush)((RadioButton)e.OriginalSource).Background;
      this.tabContext.SelectedForegroundBrush = (SolidColorBrush)((RadioButton)e.OriginalSource).Foreground;
    }

    private async void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
      try
      {
        // The sender's Tag must hold an integer string, which is cast to an UpdatedValues member.
        // For example, Tag "2" becomes (UpdatedValues)2. Only HttpRequestException is caught and
        // reported.
        await Constants.Update((Constants.UpdatedValues)int.Parse((string)((TextBox)sender).Tag));
      }
      catch (HttpRequestException)
      {
        MessageBox.Show(this, "Could not save the change.", "Error", MessageBoxButton.OK);
      }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // Canceling the close and hiding the window keeps the instance alive. Every this.Close() in
      // this class therefore also ends up hidden.
      e.Cancel = true;
      this.Hide();
    }

    private async void ConfirmPhoneNumberButton_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // The release runs first, so an exception from ObtainPhoneNumber arrives after the
        // previous number has already been released.
        await Sessions.ReleasePhoneNumber();
        await Sessions.ObtainPhoneNumber(this.tabContext.AreaCode);
      }
      catch (ArgumentException ae)
      {
        // An ArgumentException shows its message and leaves the panel open with its area code.
        MessageBox.Show(ae.Message);
        return;
      }
      catch (Exception)
      {
        // Any other exception keeps the panel open and marks the area code box invalid.
        VisualStateManager.GoToState(this.AreaCodeBox, "ValidationInvalid", true);
        this.AreaCodeError.Visibility = Visibility.Visible;
        return;
      }
      // Success resets the validation state, clears the bound area code and hides the panel.
      VisualStateManager.GoToState(this.AreaCodeBox, "ValidationNormal", true);
      this.tabContext.AreaCode = "";
      this.PhoneNumberGrid.Visibility = Visibility.Hidden;
    }

    private void CancelPhoneNumberButton_Click(object sender, RoutedEventArgs e)
    {
      VisualStateManager.GoToState(this.AreaCodeBox, "ValidationNormal", true);
      this.tabContext.AreaCode = "";
      this.PhoneNumberGrid.Visibility = Visibility.Hidden;
      // Cancel also hides AreaCodeError, which the success path does not.
      this.AreaCodeError.Visibility = Visibility.Hidden;
    }

    private void NewPhoneNumber_Click(object sender, RoutedEventArgs e)
    {
      this.PhoneNumberGrid.Visibility = Visibility.Visible;
    }
  }

  /// <summary>
  /// Control the tab control that keeps track of on and off states
  /// </summary>
  public class TabControlContext : Models.ModelBase
  {
    /// <summary>
    /// Notifies on every assignment, even when the index does not change.
    /// </summary>
    public int SelectedIndex
    {
      get { return this.selectedIndex; }
      set
      {
        this.selectedIndex = value;
        this.NotifyPropertyChanged("SelectedIndex");
      }
    }

    public SolidColorBrush SelectedBackgroundBrush
    {
      get { return this.selectedBackgroundBrush; }
      set
      {
        // This is a reference comparison, so a new brush with the same color still counts as a
        // change and raises both events.
        if(this.selectedBackgroundBrush != value)
        {
          this.NotifyPropertyChanging("SelectedBackgroundBrush");
          this.selectedBackgroundBrush = value;
          this.NotifyPropertyChanged("SelectedBackgroundBrush");
        }
      }
    }

    public SolidColorBrush SelectedForegroundBrush
    {
      get { return this.selectedForegroundBrush; }
      set
      {
        
        if (this.selectedForegroundBrush != value)
        {
          this.NotifyPropertyChanging("SelectedForegroundBrush");
          this.selectedForegroundBrush = value;
          this.NotifyPropertyChanged("SelectedForegroundBrush");
        }
      }
    }

    public string AreaCode
    {
      get { return this.areaCode; }
      set
      {
        // String != compares by value, so assigning an equal string raises no event.
        if(this.areaCode != value)
        {
          this.areaCode = value;
          this.NotifyPropertyChanged("AreaCode");
        }
      }
    }
    private int selectedIndex;
    private SolidColorBrush selectedBackgroundBrush, selectedForegroundBrush;
    private string areaCode;
  }
}
