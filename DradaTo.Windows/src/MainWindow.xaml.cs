using System.ComponentModel;
using System.Windows;
using DradaTo.Core;
namespace DradaTo.Windows;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new(new MemorySessionVault());

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
        Closed += (_, _) => _viewModel.Dispose();
    }

    // A PasswordBox has no bindable password, so its text is handed over here.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordInput.Password;
    private void OnConfirmationChanged(object sender, RoutedEventArgs e) => _viewModel.PasswordConfirmation = ConfirmationInput.Password;

    // The view model empties the passwords after a successful sign-in; the boxes follow.
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Password) && _viewModel.Password.Length == 0) PasswordInput.Clear();
        if (e.PropertyName == nameof(MainViewModel.PasswordConfirmation) && _viewModel.PasswordConfirmation.Length == 0) ConfirmationInput.Clear();
    }
}
