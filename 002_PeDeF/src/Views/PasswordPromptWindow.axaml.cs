/*
 * Modal prompt that closes with the typed password, or with null when cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PeDeF.Core;

namespace PeDeF.Views;

public partial class PasswordPromptWindow : Window
{
  public PasswordPromptWindow()
  {
    InitializeComponent();
    Opened += (_, _) => PasswordBox.Focus();
  }

  /// <summary>
  /// Chains to the parameterless constructor so PromptText exists before its text is set.
  /// </summary>
  public PasswordPromptWindow(string prompt) : this() => PromptText.Text = prompt;

  void OnOk(object? sender, RoutedEventArgs e) => Close(PasswordBox.Text);
  void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
