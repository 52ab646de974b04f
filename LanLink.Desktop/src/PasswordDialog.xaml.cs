/*
 * Modal prompt for a room password. Join stores the typed text in Password and closes with
 * DialogResult true, and Cancel closes with false. Enter and Escape pressed anywhere in the window
 * run the same two handlers.
 */
using System.Windows;
using System.Windows.Input;

namespace LanLink.Desktop;

public partial class PasswordDialog : Window
{
    public string Password { get; private set; } = "";

    public PasswordDialog(string roomName)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowTheme.Apply(this);
        RoomNameText.Text = roomName;
        Loaded += (_, _) => PwdBox.Focus();
    }

    private void Join_Click(object sender, RoutedEventArgs e)
    {
        // An empty box keeps the dialog open and shows the error text, so a true DialogResult
        // always comes with a non-empty Password.
        if (string.IsNullOrEmpty(PwdBox.Password))
        {
            ErrorText.Visibility = Visibility.Visible;
            PwdBox.Focus();
            return;
        }
        Password = PwdBox.Password;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Join_Click(sender, e);
        else if (e.Key == Key.Escape) Cancel_Click(sender, e);
    }
}
