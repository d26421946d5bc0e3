/*
 * Keeps a dialed number as a digit string next to its formatted text, and sends keypad presses to
 * a call in progress. Digits come from dial buttons, a backspace button or direct typing. Each
 * path updates currentNumber and rebuilds the text through the shared AsYouTypeFormatter, which
 * must hold exactly the digits of currentNumber for the next InputDigit to be right. Each text
 * change then refreshes the emergency, self-call, paid or free notices, the free one after an
 * awaited network check. The call and add buttons act on currentNumber and skip the user's own
 * number and emergency numbers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;

using PhoneNumbers;
using RalriRix.API;
using RalriRix.ViewModels;
using RalriRix.Models;
using RalriRix.Calling;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for DialerPage.xaml
    /// </summary>
    public partial class DialerPage : Page
    {
        /// <summary>
        /// Stateful: it holds every digit fed since the last Clear, so any code that removes digits
        /// clears it and feeds all of currentNumber again.
        /// </summary>
        private AsYouTypeFormatter formatter;
        private string currentNumber;
        /// <summary>
        /// Last text the typing handler produced. A differing text with keyboard focus marks a user
        /// edit, and its characters show whether a separator was erased.
        /// </summary>
        private string currentText; //the formatted string
        /// <summary>
        /// Number of digits left of the caret, used to put the caret back after reformatting.
        /// </summary>
        private int currentNumberPosition;

        public DialerPage()
        {
            // With region US, numbers typed without a country code are formatted as North American
            // numbers.
            formatter = PhoneNumberUtil.GetInstance().GetAsYouTypeFormatter("US");
            InitializeComponent();
            this.currentText = NumberTextbox.Text;
            this.currentNumber = string.Join(string.Empty, NumberTextbox.Text.Where(c => char.IsNumber(c)));
            this.DataContext = MessagingViewModel.Instance;
        }

        private void KeypadButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the characters to send; with no call in progress the press
            // does nothing.
            string digits = (string)((Button)sender).Tag;
            if (MessagingViewModel.Instance.CurrentCall != null)
            {
                MessagingViewModel.Instance.CurrentCall.ActiveCall.Dial(digits);
            }
        }

        private void DialButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the first character of the Tag is used, so each dial button must tag a single
            // digit.
            char digit = ((string)((Button)sender).Tag)[0];
            this.currentNumber += digit;
            // InputDigit returns the whole formatted text so far, not just the new digit.
            NumberTextbox.Text = formatter.InputDigit(digit);
        }

        private async void CurrentNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text this handler set itself equals currentText, so its own update skips straight to
            // the notices.
            if (this.NumberTextbox.IsKeyboardFocused && this.NumberTextbox.Text != currentText)
            {
                int i = 0;
                int caretLocation = this.NumberTextbox.CaretIndex;
                // Example: text "(555) 123" with the caret at index 9 gives 6.
                this.currentNumberPosition = this.NumberTextbox.Text.Take(this.NumberTextbox.CaretIndex).Count(c => char.IsNumber(c));
                string digits = string.Join(string.Empty, NumberTextbox.Text.Where(c => char.IsNumber(c)));

                // A separator now under the caret means backspace erased a separator, which alone
                // would leave the digits unchanged, so the digit before it is removed instead.
                // Example: "(555) 123" with ")" erased becomes "(555 123" with the caret at 4, so
                // the digits go from 555123 to 55123 and the position from 3 to 2.
                if (caretLocation < currentText.Length && "() -".Contains(currentText[caretLocation]) && currentNumberPosition > 0)
                {
                    //user just deleted something with the backspace key
                    digits = digits.Substring(0, currentNumberPosition - 1) + digits.Substring(currentNumberPosition);
                    currentNumberPosition--;
                }

                this.currentNumber = digits;
                // The formatter cannot drop a digit from the middle, so it is cleared and fed
                // every digit; an empty number leaves the text empty.
                formatter.Clear();
                string formatted = "";
                foreach (char c in this.currentNumber)
                {
                    formatted = formatter.InputDigit(c);
                }
                this.currentText = formatted;
                // The caret lambda below counts matched digits in i, so it must start from zero.
                i = 0;
                NumberTextbox.Text = formatted;
                // Counts characters, separators included, up to the digit at index
                // currentNumberPosition or up to the first digit that differs from currentNumber.
                // Example: "(551) 23" with position 2 stops at the third 5, placing the caret at
                // 3.
                NumberTextbox.CaretIndex = this.currentText.TakeWhile(c =>
                {
                    if (char.IsNumber(c))
                    {
                        if (i == this.currentNumberPosition)
                        {
                            return false;
                        }
                        else if (this.currentNumber[i] == c)
                        {
                            i++;
                            return true;
                        }
                        else return false;
                    }
                    return true;
                }).Count();
            }
            // Notices are updated only when these named elements are set; every notice except the
            // emergency one starts hidden on each change.
            if (InvalidText != null && FreeText != null && SelfCallText != null && CreditsRate != null && RateText != null)
            {
                this.InvalidText.Visibility = System.Windows.Visibility.Hidden;
                this.FreeText.Visibility = System.Windows.Visibility.Hidden;
                this.SelfCallText.Visibility = System.Windows.Visibility.Hidden;
                this.RateText.Visibility = System.Windows.Visibility.Hidden;
                // Emergency numbers get their own notice; the call and add buttons ignore them.
                if (this.currentNumber == "911" || this.currentNumber == "112")
                {
                    this.EmergencyCallText.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.EmergencyCallText.Visibility = System.Windows.Visibility.Hidden;
                }
                // The match is exact on the digit string, so it only holds when the stored number
                // has the same form.
                if(this.currentNumber == AppInfo.Instance.PhoneNumber)
                {
                    this.SelfCallText.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    try
                    {
                        // Parsing with default region US throws for input it cannot parse; the
                        // empty catch below then leaves the notices hidden.
                        PhoneNumber phoneNumber = PhoneNumberUtil.GetInstance().Parse(this.currentNumber, "US");
                        // Only US and Canadian numbers show a rate or free notice.
                        if (PhoneNumberUtil.GetInstance().GetRegionCodeForNumber(phoneNumber) == "US" || PhoneNumberUtil.GetInstance().GetRegionCodeForNumber(phoneNumber) == "CA")
                        {
                            this.RateText.Visibility = System.Windows.Visibility.Visible;
                            // Awaited while typing goes on, so a reply counts only while its
                            // number is still the one shown.
                            string checkedNumber = this.currentNumber;
                            if (await RalriRix.API.Users.CheckNetwork(checkedNumber) && checkedNumber == this.currentNumber)
                            {
                                // The free notice replaces the rate notice when the check returns
                                // true.
                                this.FreeText.Visibility = System.Windows.Visibility.Visible;
                                this.RateText.Visibility = System.Windows.Visibility.Hidden;
                            }
                        }
                    }
                    catch(Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Finds or adds the contact for the normalized value, makes its conversation again when
        /// it was deleted, then opens it.
        /// </summary>
        private async Task<Conversation> makeConversation(string contactValue)
        {
            // Normalizing first makes the lookup, a new contact and ShowConversation all use the
            // same value.
            contactValue = Models.Utilities.NormalizeContactValue(contactValue);
            Contact c = await RalriRix.Models.Contacts.Instance.Get(contactValue);
            if (c == null)
            {
                c = new RalriRix.Models.Contact(contactValue);
                await RalriRix.Models.Contacts.Instance.Add(c);
            }

            // The conversation is created for a one-contact list and then shown by the normalized
            // value.
            ConversationViewModel vm = await MessagingViewModel.Instance.NewConversation(new System.Collections.Generic.List<Contact> { c });
            await MessagingViewModel.Instance.ShowConversation(contactValue);

            return vm.Conversation;
        }

        private async void CallButton_Click(object sender, RoutedEventArgs e)
        {
            // The user's own number and emergency numbers are ignored here; the typing handler has
            // already shown a notice for them.
            if (this.currentNumber != AppInfo.Instance.PhoneNumber && this.currentNumber != "911" && this.currentNumber != "112")
            {
                if (Models.Utilities.IsValid(this.currentNumber))
                {
                    Conversation conversation = await makeConversation(this.currentNumber);

                    try
                    {
                        // Failures are reported in a message box instead of escaping this async
                        // void handler.
                        await RalriRix.Calling.Calling.Instance.MakeCall(conversation.Contact);
                    }
                    catch(Exception ex)
                    {
                        // Joins the messages of the exception and each inner exception, one per
                        // line: an outer A wrapping B shows A and B on two lines.
                        string message = ex.Message;
                        while(ex.InnerException != null)
                        {
                            message += "\n" + ex.InnerException.Message;
                            ex = ex.InnerException;
                        }
                        MessageBox.Show(message);
                    }
                }
                else
                {
                    //show invalid numebr
                    this.FreeText.Visibility = System.Windows.Visibility.Hidden;
                    this.SelfCallText.Visibility = System.Windows.Visibility.Hidden;
                    this.EmergencyCallText.Visibility = System.Windows.Visibility.Hidden;
                    this.RateText.Visibility = System.Windows.Visibility.Hidden;
                    this.InvalidText.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Always removes the last digit, whatever the caret position, then rebuilds the formatter
        /// from the remaining digits; with no digits the press does nothing.
        /// </summary>
        private void BackspaceButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.currentNumber.Length > 0)
            {
                this.currentNumber = this.currentNumber.Substring(0, this.currentNumber.Length - 1);
                string formatted = "";
                formatter.Clear();
                foreach (char c in this.currentNumber)
                {
                    formatted = formatter.InputDigit(c);
                }
                NumberTextbox.Text = formatted;
            }
        }

        /// <summary>
        /// Adds the typed digits as a new contact, puts its view model into editing and switches to
        /// the contacts page.
        /// </summary>
        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.currentNumber != AppInfo.Instance.PhoneNumber && this.currentNumber != "911" && this.currentNumber != "112")
            {
                if (Models.Utilities.IsValid(this.currentNumber))
                {
                    Contact c = new RalriRix.Models.Contact(this.currentNumber);
                    await RalriRix.Models.Contacts.Instance.Add(c);
                    // The view model is looked up by the same raw digit string the contact was
                    // created with.
                    ContactViewModel vm = ContactsViewModel.Instance.Contacts[this.currentNumber];
                    if (vm != null)
                    {
                        vm.Editing = true;
                    }
                    MainWindow.Instance.MiddlePane.Navigate(Views.MainWindow.Pages.ContactsPage);
                }
                else
                {
                    //show invalid numebr
                    this.InvalidText.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
    }
}
