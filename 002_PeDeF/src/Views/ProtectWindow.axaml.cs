using Avalonia.Controls;
using Avalonia.Interactivity;
using PeDeF.Core;

namespace PeDeF.Views;

public partial class ProtectWindow : Window
{
    public ProtectWindow() => InitializeComponent();

    /// <summary>
    /// Named controls can still be null when this handler runs, so it returns without touching
    /// visibility until both panels exist.
    /// </summary>
    private void OnToggle(object? sender, RoutedEventArgs e)
    {
        if (OpenPart is null || PermissionsPart is null) return;
        OpenPart.IsVisible = UseOpen.IsChecked == true;
        PermissionsPart.IsVisible = UsePermissions.IsChecked == true;
    }

    /// <summary>
    /// Closing with a null result tells the caller that no protection was chosen.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        bool openOn = UseOpen.IsChecked == true;
        bool permOn = UsePermissions.IsChecked == true;

        // The checks run in order and only the first failure is reported; with both boxes
        // unchecked, that message appears even if every password field is empty.
        string? error =
            !openOn && !permOn                        ? Loc.T("Bitte mindestens eine der beiden Schutzarten wählen.") :
            openOn && string.IsNullOrEmpty(OpenPassword.Text) ? Loc.T("Bitte ein Passwort zum Öffnen eingeben.") :
            openOn && OpenPassword.Text != OpenRepeat.Text ? Loc.T("Die Passwörter zum Öffnen stimmen nicht überein.") :
            permOn && string.IsNullOrEmpty(PermissionsPassword.Text) ? Loc.T("Bitte ein Berechtigungspasswort eingeben.") :
            permOn && PermissionsPassword.Text != PermissionsRepeat.Text ? Loc.T("Die Berechtigungspasswörter stimmen nicht überein.") :
            openOn && permOn && OpenPassword.Text == PermissionsPassword.Text ? Loc.T("Das Berechtigungspasswort muss sich vom Passwort zum Öffnen unterscheiden – sonst gelten die Einschränkungen nicht.") :
            null;

        // The window stays open so the user can correct the input.
        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorText.IsVisible = true;
            return;
        }

        // Without the permissions option, every action stays allowed.
        var permissions = !permOn
            ? PdfPermissions.All
            : new PdfPermissions(
                AllowPrint.IsChecked == true,
                AllowCopy.IsChecked == true,
                AllowModify.IsChecked == true,
                AllowAnnotate.IsChecked == true,
                AllowFillForms.IsChecked == true,
                AllowAssemble.IsChecked == true);

        // With permissions off, the open password doubles as the permissions password: opening
        // password "abc" alone yields PdfProtection("abc", "abc", All); with only permissions on,
        // the opening password is null.
        Close(new PdfProtection(
            openOn ? OpenPassword.Text : null,
            permOn ? PermissionsPassword.Text : OpenPassword.Text,
            permissions));
    }
}
