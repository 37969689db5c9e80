using System;
using System.Windows;

namespace DallaTra.App;

public partial class AppLoginDialog : Window
{
    private readonly RemoteClientService _service;

    public AppLoginDialog(RemoteClientService service)
    {
        InitializeComponent();
        _service = service;
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while LoginAsync runs so clicks cannot start overlapping logins.
        LoginButton.IsEnabled = false;
        ErrorText.Text = "Entrando...";
        try
        {
            // A false result means the server refused the sign-in. Any exception, even one
            // unrelated to the network, shows the "server unreachable" text instead.
            if (await _service.LoginAsync(UsernameBox.Text.Trim(), PasswordBox.Password))
                DialogResult = true;
            else
                ErrorText.Text = "Usuário ou senha inválidos, conta desativada ou senha pendente de troca.";
        }
        catch
        {
            ErrorText.Text = "Não foi possível acessar o servidor.";
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void CreateAccountButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AccountRegistrationDialog(_service)
        {
            Owner = this
        };
        // Only a confirmed registration fills in the username. The password is never carried over,
        // so the user must type it again.
        if (dialog.ShowDialog() != true) return;
        UsernameBox.Text = dialog.CreatedUsername;
        PasswordBox.Focus();
        ErrorText.Text = "Conta criada. Digite sua senha para entrar.";
    }
}
