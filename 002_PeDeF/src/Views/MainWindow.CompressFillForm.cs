/*
 * Runs two main-window document edits: compression at a level taken from the clicked control, and
 * filling a form's fields through a dialog. Each change goes through the view model's EditAsync
 * with a progress text, and a status message is reported only when that call returns true.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using PeDeF.ViewModels;
using SkiaSharp;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    // ──────────────────────────────── Dateiaktionen

    private async void OnCompressClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as MainViewModel;
        if (vm?.Session == null) return;
        // The control's Tag is parsed as a CompressionLevel name; a missing or unparsable Tag
        // falls back to Normal.
        var level = Enum.TryParse<CompressionLevel>((sender as Control)?.Tag as string, out var l) ? l : CompressionLevel.Normal;
        // The size is captured before the edit for the comparison below, e.g. 2048 KB to 512 KB
        // reports 100 − 512·100/2048 = 75 % smaller; a zero size never reaches that division.
        var before = vm.Session.CurrentBytes.Length;
        if (await vm.EditAsync(s => s.Compress(level), Loc.T("Komprimiere…")))
        {
            // The session is read again after the edit and the handler stops if it is null.
            if (vm.Session is not { } session) return;
            var after = session.CurrentBytes.Length;
            vm.ReportInfo(after < before
                ? Loc.F($"Komprimiert: {before / 1024.0:N0} KB → {after / 1024.0:N0} KB ({100.0 - after * 100.0 / before:N0} % kleiner).")
                : Loc.T("Das Dokument ließ sich nicht weiter verkleinern."));
        }
    }

    private async void OnFillFormClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm) return;

        IReadOnlyList<FormField> fields;
        // Fields are read on a thread-pool task; any exception is reported and ends the handler.
        try { fields = await System.Threading.Tasks.Task.Run(vm.Session.ReadFormFields); }
        catch (Exception ex) { vm.ReportError(Loc.F($"Formular konnte nicht gelesen werden: {ex.Message}")); return; }

        if (fields.Count == 0) { vm.ReportInfo(Loc.T("Dieses Dokument enthält kein ausfüllbares Formular.")); return; }

        var result = await new FormFillWindow(fields).ShowDialog<FormFillResult?>(this);
        // A null result means the dialog closed without a result, so nothing is changed.
        if (result is null) return;

        if (await vm.EditAsync(
                s =>
                {
                    // Text and checkbox values are filled first, then each choice is applied to
                    // the previous output, and the final bytes replace the session content.
                    var filled = PdfFormService.FillFields(s.CurrentBytes, result.TextValues, result.CheckValues, null);
                    foreach (var (name, value) in result.ChoiceValues)
                        filled = PdfFormService.SetChoice(filled, name, value);
                    s.ReplaceContent(filled);
                },
                Loc.T("Fülle Formular…")))
        {
            vm.ReportInfo(Loc.T("Formular ausgefüllt – jetzt Speichern."));
        }
    }
}
