/*
 * Signs a user in to Microsoft Live Connect in an embedded browser and imports their contacts'
 * email addresses and phone numbers. When the window loads, the auth client is initialized and the
 * browser is sent to the login page. Each later navigation is checked for the desktop OAuth
 * redirect. On that redirect the authorization code is exchanged for a session, and contacts are
 * read and added one at a time. The browser is then logged out before the window closes. Live auth
 * and Live Connect exceptions are swallowed, so logout and close still happen after a failed
 * import.
 */
using System;
using System.Windows;
using System.Threading;
using Microsoft.Live;
using System.Threading.Tasks;
using RalriRix.Models;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Runtime.CompilerServices;

namespace RalriRix.Views
{
    /// <summary>
    /// Interaction logic for LiveConnectLoginWindow.xaml
    /// </summary>
    public partial class LiveConnectLoginWindow : Window
    {
        private LiveAuthClient authClient;
        private LiveConnectClient liveConnectClient;

        public LiveConnectLoginWindow()
        {
            Loaded += LiveConnectLogin_Loaded;
            InitializeComponent();
        }

        private async void LiveConnectLogin_Loaded(object sender, RoutedEventArgs e)
        {
            this.authClient = new LiveAuthClient(AppInfo.Instance.LiveConnectAppID);
            // InitializeAsync has to finish before GetLoginUrl is called, so the Navigated handler
            // is attached only afterwards.
            await this.authClient.InitializeAsync();
            LiveLoginBrowser.Navigated += WebBrowser_Navigated;
            // These scopes grant the basic profile, contact emails and contact phone numbers that
            // ImportContacts reads.
            LiveLoginBrowser.Navigate(this.authClient.GetLoginUrl(
                new[] { 
                    "wl.basic", 
                    "wl.contacts_emails",
                    "wl.contacts_phone_numbers" 
                }
            ));
        }

        private async void WebBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            // Only the redirect page carries the login result; the login form and other pages pass
            // through untouched.
            if (LiveLoginBrowser.Source.AbsoluteUri.StartsWith("https://login.live.com/oauth20_desktop.srf"))
            {
                await ImportContacts();
                // Logout and close window no matter success or not.
                SemaphoreSlim loadCompleted = new SemaphoreSlim(0);
                // The semaphore starts at zero, so WaitAsync below waits until the logout page has
                // loaded and this handler releases it; only then does the window close.
                LiveLoginBrowser.LoadCompleted += (s, args) => loadCompleted.Release();
                LiveLoginBrowser.Navigate(this.authClient.GetLogoutUrl());
                await loadCompleted.WaitAsync();
                this.Close();
            }
        }

        private async Task ImportContacts()
        {
            LiveAuthResult authResult = new LiveAuthResult(LiveLoginBrowser.Source);
            // The result is parsed from the redirect URL; without an authorization code nothing is
            // imported.
            if (authResult.AuthorizeCode != null)
            {
                try
                {
                    LiveConnectSession session = await this.authClient.ExchangeAuthCodeAsync(authResult.AuthorizeCode);
                    this.liveConnectClient = new LiveConnectClient(session);
                    dynamic result = await this.liveConnectClient.GetAsync("me/contacts");
                    // Each non-null email or phone entry becomes its own Contact carrying the
                    // contact's name, so one person can yield several contacts.
                    foreach (dynamic c in result.Result.data)
                    {
                        foreach (dynamic email in c.emails)
                        {
                            if (email.Value != null)
                            {
                                Contact contact = new Contact(email.Value, RalriRix.API.ContactType.CONTACT_TYPE_EMAIL);
                                contact.Name = c.name;
                                await Contacts.Instance.Add(contact);
                            }
                        }
                        foreach (dynamic phone in c.phones)
                        {
                            if (phone.Value != null)
                            {
                                Contact contact = new Contact(phone.Value, RalriRix.API.ContactType.CONTACT_TYPE_PHONE);
                                contact.Name = c.name;
                                await Contacts.Instance.Add(contact);
                            }
                        }
                    }
                }
                catch (LiveAuthException) { }
                catch (LiveConnectException) { }
            }
        }
    }
}
