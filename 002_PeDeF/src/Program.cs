/*
 * Keeps one running instance per user. The first process to create the named mutex starts the app
 * and listens on a pipe of the same name. A later process sends its arguments over that pipe and
 * exits. The listener takes one connection at a time and posts the received lines to the UI
 * thread, where App opens the first PDF among them. Cancelling the token when the desktop lifetime
 * ends stops the listener.
 */
using System.IO.Pipes;
using Avalonia;
using PeDeF.Core;
using PeDeF.ViewModels;

namespace PeDeF;

internal sealed class Program
{
   /// <summary>
   /// The user name keeps each user's mutex and pipe apart from another user's.
   /// </summary>
   private static readonly string InstanceName = "PeDeF.Instanz." + Environment.UserName;

   [STAThread]
   public static void Main(string[] args)
   {
      Loc.Use(AppState.Current.Settings.Language);

      var first = new Mutex(true, InstanceName, out var isFirst);
      try
      {
         // If the handover fails, the later process falls through and runs its own window, without
         // a listener.
         if (!isFirst && HandOver(args))
            return;

         using var stop = new CancellationTokenSource();
         if (isFirst)
            Task.Run(() => ListenAsync(stop.Token));

         try
         {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
         }
         finally
         {
            // This ends a pending wait or read in the listener, which then leaves its loop through
            // OperationCanceledException.
            stop.Cancel();
         }
      }
      finally
      {
         first?.Dispose();
      }
   }

   static bool HandOver(string[] args)
   {
      try
      {
         using var pipe = new NamedPipeClientStream(
            ".", InstanceName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
         // Waits at most two seconds for the first instance's listener.
         pipe.Connect(timeout: 2_000);
         using var writer = new StreamWriter(pipe);
         // The running window resolves names against its own folder, so each goes over in full.
         foreach (var arg in args)
            writer.WriteLine(Path.GetFullPath(arg));
         return true;
      }
      catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
      {
         return false;
      }
   }

   static async Task ListenAsync(CancellationToken stop)
   {
      while (!stop.IsCancellationRequested)
      {
         try
         {
            // Only one server instance exists at a time, and a fresh one is made on each pass, so
            // a client that arrives while the last one is being read has to wait.
            await using var pipe = new NamedPipeServerStream(
               InstanceName, PipeDirection.In, maxNumberOfServerInstances: 1,
               PipeTransmissionMode.Byte,
               PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(stop);
            using var reader = new StreamReader(pipe);
            var received = new List<string>();
            // At most 32 lines are taken from one client.
            while (received.Count < 32 && await reader.ReadLineAsync(stop) is { } arg)
               received.Add(arg);
            Avalonia.Threading.Dispatcher.UIThread.Post(async () => await App.OpenFromOtherInstanceAsync(received.ToArray()));
         }
         catch (OperationCanceledException) { break; }
         catch (IOException) { }
      }
   }

   public static AppBuilder BuildAvaloniaApp()
      => AppBuilder.Configure<App>()
         .UsePlatformDetect()
         .WithInterFont()
         .LogToTrace();
}
