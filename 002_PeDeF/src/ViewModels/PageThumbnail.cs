/*
 * Holds one page's thumbnail for binding: its number, a replaceable image, and selection and
 * drop-target flags.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeDeF.ViewModels;

public partial class PageThumbnail(int number, Bitmap? image) : ObservableObject
{
    public int Number { get; } = number;
    public Bitmap? Image { get; private set; } = image;

    /// <summary>
    /// Image has a private setter with no notification, so this method raises PropertyChanged
    /// itself.
    /// </summary>
    public void SetImage(Bitmap? image)
    {
        Image = image;
        OnPropertyChanged(nameof(Image));
    }

    [ObservableProperty]
    private bool _isSelected;
    [ObservableProperty] private bool _isDropTarget;
}
