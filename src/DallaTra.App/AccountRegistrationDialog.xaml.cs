using MessageBox = System.Windows.MessageBox;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DallaTra.App;

public partial class AccountRegistrationDialog : Window
{
    private readonly RemoteClientService _service;
    public string CreatedUsername { get; private set; } = "";

    public AccountRegistrationDialog(RemoteClientService service)
    {
        InitializeComponent();
        _service = service;
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // Checked before any service call, so mismatched passwords never reach RegisterAsync.
        if (PasswordBox.Password != ConfirmBox.Password)
        {
            MessageText.Text = "As senhas não coincidem.";
            return;
        }
        // Disabled during the await so repeated clicks cannot start a second registration. The
        // finally block re-enables it on both success and failure.
        CreateButton.IsEnabled = false;
        MessageText.Text = "Criando sua conta...";
        try
        {
            await _service.RegisterAsync(
                NameBox.Text,
                EmailBox.Text,
                UsernameBox.Text,
                PasswordBox.Password);
            // Set only after RegisterAsync succeeds and stays empty on failure. AppLoginDialog
            // copies it into its username box.
            CreatedUsername = UsernameBox.Text.Trim();
            MessageBox.Show(
                "Conta criada com sucesso. Agora você já pode entrar e salvar seus clientes.",
                "DallaTra",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception exception)
        {
            MessageText.Text = exception.Message;
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }
}
