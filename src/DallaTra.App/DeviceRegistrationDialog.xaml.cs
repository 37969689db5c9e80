using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DallaTra.App;

public partial class DeviceRegistrationDialog : Window
{
    private readonly RemoteClientService _remoteClients;
    private bool _saving;

    public DeviceRegistrationDialog(RemoteClientService remoteClients)
    {
        InitializeComponent();
        _remoteClients = remoteClients;
        Loaded += (_, _) => ClientNameBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Stays true after a successful save, so no second save can start during the closing
        // delay. It is reset only on failure.
        if (_saving) return;
        var name = ClientNameBox.Text.Trim();
        // Only digits are kept, so "123 456-789" becomes "123456789". The result must be exactly
        // nine digits.
        var address = new string(AddressBox.Text.Where(char.IsDigit).ToArray());
        var username = AccessUsernameBox.Text.Trim();
        var password = AccessPasswordBox.Password;
        // These minimums match CredentialDialog: username at least 3 characters, password at least
        // 8.
        if (name.Length < 2 || address.Length != 9 || username.Length < 3 || password.Length < 8)
        {
            MessageText.Text = "Preencha nome, usuário, senha e código DallaTra corretamente.";
            return;
        }

        _saving = true;
        MessageText.Text = string.Empty;
        SaveButton.IsEnabled = false;
        SaveButton.Content = "Salvando...";
        try
        {
            await _remoteClients.AddAsync(name, address, username, password);
            MessageText.Foreground = System.Windows.Media.Brushes.SeaGreen;
            MessageText.Text = "Dispositivo salvo com sucesso.";
            SaveButton.Content = "Salvo";
            // A short pause lets the success text show before the dialog closes.
            await Task.Delay(250);
            DialogResult = true;
        }
        catch (Exception exception)
        {
            MessageText.Foreground = System.Windows.Media.Brushes.Firebrick;
            MessageText.Text = exception.Message;
            // The catch block resets the form state so the user can correct the input and retry.
            _saving = false;
            SaveButton.IsEnabled = true;
            SaveButton.Content = "Salvar dispositivo";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
