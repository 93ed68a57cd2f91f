using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using PeDeF.Core;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF;

public class App : Application
{
   public override void Initialize()
      => AvaloniaXamlLoader.Load(this);

   public override void OnFrameworkInitializationCompleted()
   {
      // left behind by an earlier run that was never reaped; done before any window can start a
      // conversion, whose fresh work folders it would otherwise delete
      OfficeConversionService.CleanupStaleDirectories();

      ApplyTheme(AppState.Current.Settings.Theme);
      // A window manager may leave the clicked window active when a dialog or the slide show
      // opens; each new window is made active once it is shown (posted, since the manager ignores
      // an activation that comes before it has taken the window), so it gets the first key.
      // All windows share one focused control; one still left in another window is let go, so
      // keys reach the new window itself and its Default and Cancel buttons answer Return and Esc.
      Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
         window.Activate();
         if (window.FocusManager?.GetFocusedElement() is Visual focused && !window.IsVisualAncestorOf(focused))
            window.FocusManager.ClearFocus();
      }, Avalonia.Threading.DispatcherPriority.Background));

      if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
      {
         var window = new MainWindow();
         lifetime.MainWindow = window;

         // The window must be open before the open is awaited — the dialogs inside
         // need an owner, and ShowDialogAsync throws without one.
         var pdfPath = FirstPdfArgument(lifetime.Args);
         // Recovery is offered before the launch file opens, so a recovered document is shown
         // first.
         window.Opened += async (_, _) =>
         {
            await window.OfferRecoveryAsync();
            if (pdfPath is not null)
               await window.OpenPathAsync(pdfPath);
         };
         MainWindow.ConfigureAutoSave();
      }

      base.OnFrameworkInitializationCompleted();
   }

   /// <summary>Switches between the Light and Dark theme dictionaries, which redefine
   /// the resource keys all styles reference.</summary>
   public static void ApplyTheme(string theme)
   {
      if (Current is null)
         return;

      // Any value other than "Dark" or "Auto", including null, falls back to Light.
      Current.RequestedThemeVariant = theme switch
      {
         "Dark" => Avalonia.Styling.ThemeVariant.Dark,
         "Auto" => Avalonia.Styling.ThemeVariant.Default,
         _ => Avalonia.Styling.ThemeVariant.Light,
      };
   }

   /// <summary>A launch of a second instance while this instance lives. This instance
   /// brings its window forward and opens the handed-over file.</summary>
   public static async Task OpenFromOtherInstanceAsync(string[] args)
   {
      if (Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
         return;

      // The active main window is preferred; otherwise the last one in the list takes the file.
      var window = lifetime.Windows.OfType<MainWindow>().LastOrDefault(w => w.IsActive)
                  ?? lifetime.Windows.OfType<MainWindow>().LastOrDefault();
      if (window is null)
         return;

      // Activate alone does not restore a minimized window, so the state is reset first.
      if (window.WindowState == WindowState.Minimized)
         window.WindowState = WindowState.Normal;
      window.Activate();

      var pdfPath = FirstPdfArgument(args);
      if (pdfPath is not null)
         await window.OpenPathAsync(pdfPath);
   }

   static string? FirstPdfArgument(string[] args)
   {
      // Only the first argument ending in ".pdf" that resolves to a local file is used; the rest
      // are ignored.
      if (args is null)
         return null;
      foreach (var arg in args)
         if (arg.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
         {
            var resolved = ResolveLocalFile(arg);
            if (resolved is not null)
               return resolved;
         }
      return null;
   }

   /// <summary>The file the launch names, or null when it is not a plain local file.
   /// Args come from any process and can name a UNC share. A symlink is chased to
   /// its real name, so an open document never sits behind a second name.</summary>
   static string? ResolveLocalFile(string arg)
   {
      try
      {
         var full = Path.GetFullPath(arg);
         if (!IsLocalPath(full) || !File.Exists(full))
            return null;

         // A link is checked again after resolving, since a local link can point to a network
         // target.
         var target = File.ResolveLinkTarget(full, returnFinalTarget: true)?.FullName ?? full;
         return IsLocalPath(target) ? target : null;
      }
      catch
      {
         return null;
      }
   }

   static bool IsLocalPath(string full)
   {
      // A UNC path starts with two backslashes; a relative path is also rejected.
      if (full.StartsWith("\\\\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(full))
         return false;
      var root = Path.GetPathRoot(full);
      // An empty root cannot be queried, so it is treated as local.
      return string.IsNullOrEmpty(root) || new DriveInfo(root).DriveType != DriveType.Network;
   }
}
