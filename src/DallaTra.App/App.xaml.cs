using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;


namespace DallaTra.App;

public partial class App : Application
{
  private bool _showingError;

  protected override void OnStartup(StartupEventArgs e)
  {
    DispatcherUnhandledException += (_, args) =>
    {
        // Logging failures are swallowed so the handler itself never throws.
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DallaTra",
                "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "app-errors.log"),
                $"[{DateTimeOffset.Now:O}] {args.Exception}\n\n");
        }
        catch { }

        // Marking the exception handled keeps the program running instead of letting it terminate.
        args.Handled = true;
        // MessageBox.Show keeps pumping messages, so another exception can arrive while the box is
        // open. Those are still logged and handled but get no second box.
        if (_showingError) return;
        _showingError = true;
        try
        {
            MessageBox.Show(
                "O DallaTra encontrou um erro, mas continuará aberto.\n\n" + args.Exception.Message,
                "DallaTra",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _showingError = false;
        }
    };
    base.OnStartup(e);
  }
}
