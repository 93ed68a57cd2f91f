/*
 * Holds one displayed page's state: its rendered image, its size in points, and collections for
 * comments, form areas, selection, objects, links, ink and search hits. The displayed width is
 * derived from the owning MainViewModel's zoom.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PeDeF.Core;

namespace PeDeF.ViewModels;

public sealed class PdfPageViewModel : ObservableObject
{
    /// <summary>
    /// Without explicit dimensions, the page is sized as A4.
    /// </summary>
    public PdfPageViewModel(MainViewModel owner, int index, Bitmap image)
        : this(owner, index, image, PageSize.A4.Width, PageSize.A4.Height) { }

    public PdfPageViewModel(MainViewModel owner, int index, Bitmap image, double widthPt, double heightPt)
    {
        Owner = owner;
        Index = index;
        Image = image;
        WidthPt = widthPt;
        HeightPt = heightPt;
    }

    /// <summary>Kommentare auf dieser Seite.</summary>
    public ObservableCollection<CommentItem> Comments { get; } = [];

    /// <summary>Formularfelder der Seite.</summary>
    public System.Collections.Generic.IReadOnlyList<PeDeF.Core.FormArea> FormAreas { get; set; } = [];

    /// <summary>Textauswahl (Rechtecke in Seitenpunkten).</summary>
    public IReadOnlyList<Rect> TextSelection { get; set; } = [];

    /// <summary>Objekte der Seite.</summary>
    public IReadOnlyList<PageObject> Objects { get; set; } = [];

    /// <summary>Links der Seite.</summary>
    public IReadOnlyList<LinkInfo> Links { get; set; } = [];

    /// <summary>
    /// Handgezeichnete Annotationen derselben Seite.
    /// </summary>
    public ObservableCollection<AnnotationData> Annotations { get; } = [];

    /// <summary>Suchtreffer auf dieser Seite.</summary>
    public ObservableCollection<AnnotationData> SearchHighlights { get; } = [];

    public MainViewModel Owner { get; }
    public int Index { get; }
    public Bitmap? Image { get; private set; }
    public double WidthPt { get; }
    public double HeightPt { get; }

    /// <summary>
    /// Width is in points times pixels per point times zoom, e.g. a 600 pt page at zoom 2 is 1200 ×
    /// PixelsPerPoint.
    /// </summary>
    public double DisplayWidth => WidthPt * MainViewModel.PixelsPerPoint * Owner.ZoomFactor;

    public void SetImage(Bitmap? image)
    {
        Image = image;
        OnPropertyChanged(nameof(Image));
    }

    /// <summary>
    /// DisplayWidth depends on the owner's zoom and raises no notification by itself, so the owner
    /// must call this after every zoom change.
    /// </summary>
    public void NotifyZoomChanged() => OnPropertyChanged(nameof(DisplayWidth));

    /// <summary>
    /// True as soon as the page holds at least one annotation; it is recomputed on every read.
    /// </summary>
    public bool HasInk => Annotations.Count > 0;
}
