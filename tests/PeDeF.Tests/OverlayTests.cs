/*
 * Drives the on-page annotation overlay of a real MainWindow with simulated mouse input given in
 * normalized page coordinates, which At turns into window points. Drag sends a press, five evenly
 * spaced moves and a release. DrawAsync picks the tool, drags over page 0 and waits until the edit
 * has finished and a comment appears. Each test then checks the resulting comment, annotation,
 * selected text or raised event.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using PeDeF.Core;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>The on-page tools, driven by pointer input on a rendered page as the window builds it.</summary>
public class OverlayTests
{
    /// <summary>
    /// One line at y 100 for the redaction test and one at y 300, which the selection drag covers:
    /// 300 / 842 is about 0.356, inside the dragged band from 0.33 to 0.37.
    /// </summary>
    private static readonly byte[] Pdf = TestPdf.Make([("Vertraulich", 100, 100), ("Umsatz 4711", 100, 300)]);

    /// <summary>
    /// Only interactive overlays count, and the page is matched through its view model's index.
    /// </summary>
    private static AnnotationOverlay Overlay(MainWindow window, int page = 0)
        => window.GetVisualDescendants().OfType<AnnotationOverlay>()
            .First(o => o.Interactive && o.DataContext is PdfPageViewModel p && p.Index == page);

    /// <summary>Window coordinates of a normalized page point.</summary>
    private static Point At(MainWindow window, AnnotationOverlay overlay, double x, double y)
        => overlay.TranslatePoint(new Point(x * overlay.Bounds.Width, y * overlay.Bounds.Height), window)!.Value;

    private static void Drag(MainWindow window, AnnotationOverlay overlay, (double X, double Y) from, (double X, double Y) to)
    {
        window.MouseDown(At(window, overlay, from.X, from.Y), MouseButton.Left);
        // With five steps, a drag from x 0.5 to 0.7 passes 0.54, 0.58, 0.62, 0.66 and 0.7.
        for (int i = 1; i <= 5; i++)
            window.MouseMove(At(window, overlay, from.X + (to.X - from.X) * i / 5, from.Y + (to.Y - from.Y) * i / 5));
        window.MouseUp(At(window, overlay, to.X, to.Y), MouseButton.Left);
    }

    private static async Task<MainViewModel> DrawAsync(MainWindow window, MainViewModel vm, AnnotationTool tool,
        (double, double) from, (double, double) to)
    {
        vm.ActiveTool = tool;
        Drag(window, Overlay(window), from, to);
        // The edit runs asynchronously after the release, so the wait ends only once loading is
        // over and a comment exists.
        await TestApp.Until(() => !vm.IsLoading && vm.Pages[0].Comments.Count > 0);
        return vm;
    }

    [AvaloniaFact]
    public async Task PenDragAddsOneInkComment()
    {
        var (window, vm) = await TestApp.OpenAsync(Pdf);

        await DrawAsync(window, vm, AnnotationTool.Pen, (0.5, 0.2), (0.7, 0.3));

        Assert.Equal(AnnotationKind.Ink, Assert.Single(vm.Pages[0].Comments).Info.Shape.Kind);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RectangleDragAddsARectangleWithTheDraggedBounds()
    {
        var (window, vm) = await TestApp.OpenAsync(Pdf);

        await DrawAsync(window, vm, AnnotationTool.Rectangle, (0.2, 0.2), (0.6, 0.3));

        var comment = Assert.Single(vm.Pages[0].Comments);
        Assert.Equal(AnnotationKind.Rectangle, comment.Info.Shape.Kind);
        // Bounds are fractions of the page; the narrow ranges around 0.2, 0.6, 0.2 and 0.3 allow
        // for pointer rounding.
        Assert.InRange(comment.Bounds.X, 0.18, 0.21);
        Assert.InRange(comment.Bounds.Right, 0.59, 0.62);
        Assert.InRange(comment.Bounds.Y, 0.18, 0.21);
        Assert.InRange(comment.Bounds.Bottom, 0.29, 0.32);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RedactDragIsBurnedInByApplyRedactions()
    {
        var (window, vm) = await TestApp.OpenAsync(Pdf);
        vm.ActiveTool = AnnotationTool.Redact;

        Drag(window, Overlay(window), (0.1, 0.08), (0.5, 0.14));
        // The drag first leaves a redact annotation; only after ApplyRedactionsAsync is the word
        // gone from the extracted text.
        Assert.Equal(AnnotationKind.Redact, Assert.Single(vm.Pages[0].Annotations).Kind);
        Assert.True(await vm.ApplyRedactionsAsync());

        var text = new PdfTextService().ExtractText(vm.Session!.CurrentBytes);
        Assert.DoesNotContain("Vertraulich", text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DragOverTextSelectsIt()
    {
        var (window, vm) = await TestApp.OpenAsync(Pdf);

        Drag(window, Overlay(window), (0.15, 0.33), (0.5, 0.37));

        Assert.Equal("Umsatz 4711", vm.SelectedText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ClickOnAFormFieldRaisesFormFieldClicked()
    {
        var (window, vm) = await TestApp.OpenAsync(TestPdf.WithForm(Pdf));
        // Waits until all seven form areas of the page are built before clicking.
        await TestApp.Until(() => vm.Pages[0].FormAreas.Count == 7);
        FormArea? clicked = null;
        void Record(AnnotationOverlay _, FormArea area) => clicked = area;
        // The event is static, so the handler is removed in finally to keep it from hearing other
        // tests.
        AnnotationOverlay.FormFieldClicked += Record;
        try
        {
            var overlay = Overlay(window);
            // The press and release at x 200 and y 215 of a 595 by 842 pt page fall on the Name
            // field.
            window.MouseDown(At(window, overlay, 200 / 595.0, 215 / 842.0), MouseButton.Left);
            window.MouseUp(At(window, overlay, 200 / 595.0, 215 / 842.0), MouseButton.Left);
        }
        finally
        {
            AnnotationOverlay.FormFieldClicked -= Record;
        }
        Assert.Equal("Name", clicked?.FieldName);
        window.Close();
    }
}
