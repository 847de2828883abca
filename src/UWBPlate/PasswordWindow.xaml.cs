/*
 * Compares the typed password with the main window's loginInfo.Password. A match sets bSuccess and
 * closes the window; anything else shows a notice, logs a warning and clears the box for another
 * try.
 */
using System.Windows;

using TorvoRix;

namespace UWBPlate
{
    /// <summary>
    /// Asks for the Option password. bSuccess is true only after the password in Id.xml was typed.
    /// </summary>
    public partial class PasswordWindow : Window
    {
        private MainWindow mainWindow;

        public bool bSuccess = false;

        public PasswordWindow()
        {
            // Takes the application's main window, which must be a MainWindow or the cast throws.
            mainWindow = (MainWindow)Application.Current.MainWindow;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtPassword.Focus();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // An empty entry never passes, even when the stored password is empty.
            if (txtPassword.Password != string.Empty && txtPassword.Password == mainWindow.loginInfo.Password)
            {
                bSuccess = true;
                this.Close();
            }
            else
            {
                Notice.Content = "Wrong password!";
                Logger.Instance.Warn("Wrong password!");
                txtPassword.Clear();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
