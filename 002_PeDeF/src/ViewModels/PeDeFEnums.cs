/*
 * Enumerates the selectable view-model states: ribbon tabs, annotation tools, side panels, zoom
 * fit and page layout modes.
 */
namespace PeDeF.ViewModels;

public enum RibbonTab { Home, Comment, Edit, FillSign, Page, Protect, Tools, Help }
public enum AnnotationTool
{
    /// <summary>
    /// None is listed first, so it has value 0 and is the default of an unassigned AnnotationTool.
    /// </summary>
    None,
    Pen,
    Marker,
    Rectangle,
    Line,
    Ellipse,
    Text,
    Redact,
    Crop,
    Underline,
    Strikethrough,
    AreaHighlight,
    Link,
    TextEdit,
    Highlight,
    Arrow,
    TextBox,
    Note,
    Stamp,
    Symbol,
    SignatureField,
    EditObject,
    Eraser,
    Screenshot
}
public enum SidePanel { None, Bookmarks, Thumbnails, Comments, Signatures, Attachments }
public enum ZoomFit { None, Actual, Page, Width, Height }
public enum PageViewMode { Continuous, Single, Double }
