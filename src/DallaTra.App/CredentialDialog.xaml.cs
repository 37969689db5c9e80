using MessageBox = System.Windows.MessageBox;
using System;
using System.Windows;


namespace DallaTra.App;

public partial class CredentialDialog : Window
{
    public string AccessUsername => UsernameBox.Text.Trim();
    public string AccessPassword => PasswordBox.Password;
    public CredentialDialog(string username)
    {
        InitializeComponent();
        // Only null falls back to "tecnico". An empty string stays empty.
        UsernameBox.Text = username ?? "tecnico";
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The username is trimmed before this check but the password is not, so spaces count
        // toward its eight characters. On failure the dialog stays open.
        if (AccessUsername.Length < 3 || AccessPassword.Length < 8)
        {
            MessageBox.Show("Informe usuário com 3 caracteres e senha com pelo menos 8 caracteres.");
            return;
        }
        DialogResult = true;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
