/*
 * Signs the open document with a digital ID and saves the result as a separate signed file.
 * Dialogs collect the ID bytes, its password, an optional reason and a target path, in that order.
 * Cancelling any of them ends the method quietly. The certificate check and the signing itself run
 * on worker threads, and their errors are reported through the view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using PeDeF.Localization;
using PeDeF.ViewModels;
using PeDeF.Views;
using System.IO;
using System.Threading.Tasks;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    private async Task SignWithCertificateAsync(MainViewModel vm, FormArea? field)
    {
        // Returns before any dialog when there is no session, no pages, or the document cannot be
        // edited.
        if (vm.Session is null || vm.Pages.Count == 0 || !vm.EnsureEditable())
            return;

        byte[]? pfx = await new DigitalIdWindow(true).ShowDialog<byte[]?>(this);
        if (pfx is null)
            return;
        string? pfxPassword = await new PasswordPromptWindow(Loc.T("Passwort der digitalen ID:")).ShowDialog<string?>(this);
        if (pfxPassword is null)
            return;

        string who;
        try
        {
            // A wrong password or unreadable ID fails here, before the reason and save dialogs are
            // shown.
            who = await Task.Run(() => PdfSignatureService.DescribeCertificate(pfx, pfxPassword));
        }
        catch (Exception ex)
        {
            vm.ReportError(ex.Message);
            return;
        }

        string? reason = await new TextPromptWindow(
            Loc.T("Signieren"),
            Loc.F($"Signiert durch: {who}\nGrund (optional):"),
            "",
            Loc.T("Weiter"),
            Loc.T("z. B. Freigabe")).ShowDialog<string?>(this);
        // Null means the dialog was cancelled, while an empty or blank answer continues and is
        // later stored as no reason.
        if (reason is null)
            return;

        string? target = await SaveTargetAsync(vm, Loc.T("signiert"), "pdf", "PDF");
        if (target is null)
            return;
        // Pending edits are committed first, and if that fails no file is written.
        if (!await vm.CommitPendingAsync(false))
            return;

        // The page is the field's page, else the first selected page, else the current page. For
        // example, with no field and selection [3, 1], page 3 is signed. Bounds and field name are
        // set only when a field is given.
        SignatureInfo info = new(
            string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            null,
            null,
            field?.PageIndex ?? (vm.SelectedPageIndices.Count > 0 ? vm.SelectedPageIndices[0] : vm.CurrentPageIndex),
            field is not null ? (field.X, field.Y, field.Width, field.Height) : null,
            field?.FieldName);

        try
        {
            // The session is captured in a local so the worker thread uses the instance read here
            // instead of reading the property again.
            PdfEditSession session = vm.Session;
            await Task.Run(() => session.SignToFile(target, pfx, pfxPassword, info));
            vm.ReportInfo(Loc.F($"Signierte Datei erstellt: {Path.GetFileName(target)}"));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Signieren fehlgeschlagen: {ex.Message}"));
        }
    }
}
