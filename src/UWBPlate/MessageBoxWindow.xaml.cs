/*
 * Custom message box. The static ShowDialog overloads create a new window for each message, choose
 * its buttons and icon, run it modally and return its DialogResult. OK and Yes close it with true,
 * No with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace UWBPlate
{
    /// <summary>
    /// MessageBoxWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        public enum MessageBoxButtonType
        {
            OK,
            YesNo
        }

        public enum MessageBoxImage
        {
            Question,
            Information,
            Error,
            None
        }

        /// <summary>
        /// Holds only the most recent window; each ShowDialog call overwrites it.
        /// </summary>
        private static MessageBoxWindow _messageBox;

        /// <summary>
        /// The one-argument form shows an OK button with the warning image; the barcode dialogs
        /// report every error this way.
        /// </summary>
        public static bool ShowDialog(string msg)
        {
            _messageBox = new MessageBoxWindow(msg);
            _messageBox.SetButton(MessageBoxButtonType.OK);
            _messageBox.SetImage(MessageBoxImage.Error);
            return _messageBox.ShowDialog().Value;
        }

        public static bool ShowDialog(string msg, MessageBoxButtonType btn)
        {
            _messageBox = new MessageBoxWindow(msg);
            _messageBox.SetButton(btn);
            _messageBox.SetImage(MessageBoxImage.None);
            return _messageBox.ShowDialog().Value;
        }

        public static bool ShowDialog(string msg, MessageBoxButtonType btn, MessageBoxImage img)
        {
            _messageBox = new MessageBoxWindow(msg);
            _messageBox.SetButton(btn);
            _messageBox.SetImage(img);
            return _messageBox.ShowDialog().Value;
        }

        public MessageBoxWindow(string message)
        {
            InitializeComponent();
            this.txtMessage.Text = message;
        }

        /// <summary>
        /// OK mode hides Yes and No and gives OK the default and focus. YesNo only hides OK and
        /// makes Yes the default, so Yes and No keep whatever visibility the XAML gives them.
        /// </summary>
        private void SetButton(MessageBoxButtonType type)
        {
            switch(type)
            {
                case MessageBoxButtonType.OK:
                    OK.Visibility = Visibility.Visible;
                    OK.IsDefault = true;
                    Yes.Visibility = Visibility.Hidden;
                    No.Visibility = Visibility.Hidden;
                    OK.Focus();
                    break;

                case MessageBoxButtonType.YesNo:
                    OK.Visibility = Visibility.Hidden;
                    Yes.IsDefault = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps the icon to an application resource path; Error uses the warning image.
        /// </summary>
        private void SetImage(MessageBoxImage icon)
        {
            string ImageSource = "";
            switch (icon)
            {
                case MessageBoxImage.Question:
                    ImageSource = @"/Resources/question.png";
                    break;

                case MessageBoxImage.Information:
                    ImageSource = @"/Resources/info.png";
                    break;

                case MessageBoxImage.Error:
                    ImageSource = @"/Resources/warning.png";
                    break;

                // MessageBoxImage.None shows no image.
                default:
                    return;
            }
            // RelativeOrAbsolute lets the leading-slash path resolve as a relative resource URI.
            Uri uri = new Uri(ImageSource, UriKind.RelativeOrAbsolute);
            ImageBox.Source = new BitmapImage(uri);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The bound close command is always enabled.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Closing this way sets no DialogResult.
        /// </summary>
        private void CommandBinding_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void Yes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
