/*
 * Manages stored digital IDs through a DigitalIdStore and, when opened for picking, returns the
 * bytes of one ID to the caller. Every change to the store is followed by Reload, which refetches
 * the list and rebuilds the displayed rows. The Selected property maps the list's selected row
 * back to an ID by index. Store and file errors caught by the handlers are shown in ErrorText
 * rather than thrown. Closing with a byte array hands that value to whoever awaited ShowDialog,
 * and closing with null means nothing was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PeDeF.Core;

namespace PeDeF.Views
{
    /// <summary>
    /// Digital IDs: lists the stored certificates, imports .pfx files,
    /// creates new self-signed IDs, deletes stored ones. In pick mode the
    /// list grows a "Use" button, and the dialog yields the chosen ID's
    /// PKCS#12 data (or a .pfx the user picks themselves).
    /// </summary>
    public partial class DigitalIdWindow : Window
    {
        private readonly DigitalIdStore _store = DigitalIdStore.Default();
        /// <summary>
        /// Kept parallel to IdList.ItemsSource: row i of the list describes _ids[i], which Selected
        /// relies on.
        /// </summary>
        private IReadOnlyList<DigitalId> _ids = Array.Empty<DigitalId>();

        public DigitalIdWindow() : this(false) { }

        public DigitalIdWindow(bool pick)
        {
            InitializeComponent();
            // Both buttons exist only in pick mode; otherwise the window only manages the store.
            UseButton.IsVisible = FileButton.IsVisible = pick;
            Reload();
        }

        private void Reload()
        {
            // The list is read from the store again after every change, so the window holds no
            // edits of its own.
            _ids = _store.List();
            IdList.ItemsSource = _ids.Select(Describe).ToList();
            // The first row is preselected; an empty store gives -1 and shows the hint instead.
            IdList.SelectedIndex = _ids.Count > 0 ? 0 : -1;
            EmptyHint.IsVisible = _ids.Count == 0;
        }

        private static string Describe(DigitalId id)
        {
            string issuer = id.SelfSigned
                ? Loc.T("selbst ausgestellt")
                : Loc.F($"ausgestellt von {id.Issuer}");
            // Expired IDs show no date; others show the end date in local time as day.month.year,
            // e.g. 31.12.2029.
            string validity = id.Expired
                ? Loc.T("abgelaufen")
                : Loc.F($"gültig bis {id.ValidUntil.ToLocalTime():dd.MM.yyyy}");
            return $"{id.Name}  ·  {issuer}  ·  {validity}";
        }

        private DigitalId Selected
        {
            get
            {
                int index = IdList.SelectedIndex;
                // Covers -1 for no selection as well as any index beyond the current list.
                if (index < 0 || index >= _ids.Count)
                    return null;
                return _ids[index];
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            // A null or empty message hides the line, so handlers call ShowError(null) to clear an
            // earlier error.
            ErrorText.IsVisible = !string.IsNullOrEmpty(message);
        }

        private async Task<byte[]> PickFileAsync()
        {
            var options = new FilePickerOpenOptions
            {
                Title = Loc.T("Zertifikat wählen (.pfx/.p12)"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(Loc.T("Zertifikat")) { Patterns = new[] { "*.pfx", "*.p12" } },
                },
            };
            var files = await StorageProvider.OpenFilePickerAsync(options);
            // An empty result means the picker was cancelled. The caller treats null, as here or
            // for a file without a local path, as "nothing picked".
            if (files.Count == 0)
                return null;
            string path = files[0].TryGetLocalPath();
            if (path == null)
                return null;
            return await File.ReadAllBytesAsync(path);
        }

        private async void OnImport(object sender, RoutedEventArgs e)
        {
            ShowError(null);
            try
            {
                byte[] pfx = await PickFileAsync();
                if (pfx == null)
                    return;
                // A null result from the prompt is treated as cancel, and nothing is imported.
                string password = await new PasswordPromptWindow(Loc.T("Passwort des Zertifikats:")).ShowDialog<string>(this);
                if (password == null)
                    return;
                _store.Import(pfx, password);
                Reload();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowError(ex.Message);
            }
        }

        private void OnToggleCreate(object sender, RoutedEventArgs e)
        {
            CreatePart.IsVisible = !CreatePart.IsVisible;
        }

        private void OnCreate(object sender, RoutedEventArgs e)
        {
            ShowError(null);
            // The two password fields are compared before anything is created; two empty fields
            // count as equal.
            if (NewPassword.Text != NewPasswordRepeat.Text)
            {
                ShowError(Loc.T("Die Passwörter stimmen nicht überein."));
                return;
            }
            try
            {
                var request = new DigitalIdRequest(NameInput.Text ?? string.Empty, OrganizationInput.Text,
                    EmailInput.Text, CountryInput.Text, 5);
                _store.CreateSelfSigned(request, NewPassword.Text ?? string.Empty);
                // The form closes only on success, so the inputs stay for correction after an
                // error.
                CreatePart.IsVisible = false;
                Reload();
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowError(ex.Message);
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var id = Selected;
            if (id == null)
                return;
            try
            {
                // There is no confirmation step; Reload then reselects the first remaining ID.
                _store.Delete(id);
                Reload();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowError(ex.Message);
            }
        }

        private void OnUse(object sender, RoutedEventArgs e)
        {
            var id = Selected;
            if (id == null)
            {
                ShowError(Loc.T("Bitte eine digitale ID auswählen."));
                return;
            }
            try
            {
                // The stored data of the selected ID becomes the dialog result.
                Close(_store.Read(id));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowError(ex.Message);
            }
        }

        private async void OnUseFile(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] pfx = await PickFileAsync();
                // The file's bytes are returned unchanged, with no password check here; a
                // cancelled pick leaves the window open.
                if (pfx != null)
                    Close(pfx);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                ShowError(ex.Message);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // A null result tells the caller that no ID was chosen.
            Close(null);
        }
    }
}
