/*
 * Decides whether a Krill command may run. CheckExpiry sets a suspension flag from the current
 * date, and EnsureAccepted checks that flag first, then the stored agreement hash, and only then
 * opens a modal acceptance dialog. The flag starts false, so suspension has no effect until
 * CheckExpiry has run. Static flags hold state across calls: one limits the suspension notice to
 * one showing per process, and one blocks reopening the dialog while it is open. On acceptance the
 * agreement hash and a UTC timestamp are saved in plugin settings, then Accepted is raised.
 */
using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Krill;
using Rhino;
using Rhino.UI;

namespace App.Mathematics
{
  /// <summary>
  /// Gates plugin use on acceptance of the Obtania Agreement. The hash of the
  /// accepted agreement text is stored in the plugin settings; on or after
  /// ExpiryDate the plugin is suspended and a notice is shown once per session.
  /// </summary>
  internal static class EulaGate
  {
    /// <summary>
    /// The hash entry is compared with EulaDialog.GetTextHash, so any change to the embedded text
    /// or its substituted values makes a stored acceptance stop matching.
    /// </summary>
    private const string AcceptedHashKey = "Eula.AcceptedTextHash";
    private const string AcceptedDateKey = "Eula.AcceptedDate";

    // Set once the current date has reached ExpiryDate.
    private static bool _suspended;

    // True once the suspension notice has been shown in this session.
    private static bool _suspensionShown;

    // True while the acceptance dialog is open, so it cannot be reopened.
    private static bool _prompting;

    /// <summary>
    /// Raised when the Member accepts the Obtania Agreement in the acceptance dialog.
    /// </summary>
    internal static event EventHandler Accepted;

    internal const string BuildTag = "obtania-beta-2026";

    /// <summary>
    /// Reads and writes _suspended, so this is true only after CheckExpiry found today's UTC date
    /// on or after ExpiryDate; a stored acceptance does not change it.
    /// </summary>
    internal static bool IsAccepted
    {
      get { return _suspended; }
      private set { _suspended = value; }
    }

    internal static void CheckExpiry()
    {
      // Only the date parts are compared, so the expiry day itself already counts, and the day
      // boundary follows UTC rather than local time.
      IsAccepted = DateTime.UtcNow.Date >= ExpiryDate;
      if (IsAccepted)
        RhinoApp.WriteLine($"Krill: on or after {ExpiryDate:d}, the plugin waits until you accept the Obtania Agreement.");
    }

    /// <summary>
    /// Returns true when the caller should stop: either suspended, or no matching stored acceptance
    /// and the dialog did not end in acceptance (declined, already open, no main window, or it
    /// threw). Returns false when a stored hash matches or the Member has just accepted.
    /// </summary>
    internal static bool EnsureAccepted()
    {
      // Suspension takes priority over any stored acceptance; the modal notice appears only on the
      // first call, while the console line repeats on every call.
      if (IsAccepted)
      {
        if (!_suspensionShown)
        {
          _suspensionShown = true;
          ShowSuspensionNotice();
        }
        RhinoApp.WriteLine("Krill: the plugin is suspended. Please accept the Obtania Agreement.");
        return true;
      }

      // Short-circuit evaluation opens the dialog only when no matching hash is stored.
      if (!HasStoredAcceptance() && !ShowAcceptanceDialog())
      {
        RhinoApp.WriteLine("Krill: the Obtania Agreement was not accepted; the command was cancelled.");
        return true;
      }

      return false;
    }

    /// <summary>
    /// Surrounding whitespace and letter case are ignored, so padded input in any case matches;
    /// null, empty or whitespace-only input never matches.
    /// </summary>
    internal static bool MatchesConfirmationPhrase(string text)
    {
      if (string.IsNullOrWhiteSpace(text)) return false;
      return string.Equals(text.Trim(), "Hooli", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any exception, such as the InvalidOperationException GetTextHash throws when the embedded
    /// text is missing, counts as not accepted. The hex comparison ignores case.
    /// </summary>
    internal static bool HasStoredAcceptance()
    {
      try
      {
        PersistentSettings settings = KrillPlugin.Instance?.Settings;
        if (settings == null) return false;
        string recorded = settings.GetString(AcceptedHashKey, string.Empty);
        if (string.IsNullOrEmpty(recorded)) return false;
        string current = EulaDialog.GetTextHash();
        return string.Equals(recorded, current, StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        return false;
      }
    }

    internal static bool ShowAcceptanceDialog()
    {
      // Re-entry guard: a call made while the modal is open returns false at once, which
      // EnsureAccepted reports as not accepted.
      if (_prompting) return false;
      // Casting both sides to object makes this a reference comparison, so no equality operator
      // overloaded on the window type is involved.
      if ((object)RhinoEtoApp.MainWindow == (object)null)
      {
        RhinoApp.WriteLine("Krill: the Obtania Agreement window cannot be shown before the design window is ready.");
        return false;
      }

      _prompting = true;
      try
      {
        EulaDialog dialog = new EulaDialog(EulaDialog.DialogMode.Accept);

        bool accepted = dialog.ShowModal(RhinoEtoApp.MainWindow);
        if (accepted)
        {
          // Recording happens before Accepted is raised, so handlers that call HasStoredAcceptance
          // already see the new hash.
          RecordAcceptance();
          try
          {
            // Handler exceptions are logged here and never reach the outer catch, so a failing
            // subscriber cannot turn an acceptance into a false return.
            Accepted?.Invoke(null, EventArgs.Empty);
          }
          catch (Exception ex)
          {
            RhinoApp.WriteLine("Krill: post-acceptance validation retry failed: " + ex.Message);
          }
        }
        return accepted;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Krill: could not display the Obtania Agreement window: " + ex.Message);
        return false;
      }
      finally
      {
        // Reset in finally so that an exception from the dialog does not block every later prompt.
        _prompting = false;
      }
    }

    private static void RecordAcceptance()
    {
      try
      {
        PersistentSettings settings = KrillPlugin.Instance?.Settings;
        if (settings == null) return;
        settings.SetString(AcceptedHashKey, EulaDialog.GetTextHash());
        // The round-trip "o" format with the invariant culture gives a timestamp that parses back
        // the same way in any locale.
        settings.SetString(AcceptedDateKey, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Krill: could not record the EULA acceptance: " + ex.Message);
      }
    }

    private static void ShowSuspensionNotice()
    {
      try
      {
        // A zero minimum height lets the notice size itself to its text.
        Dialog<bool> dialog = new Dialog<bool>
        {
          Title = "Krill: Obtania Agreement",
          MinimumSize = new Size(420, 0),
          Padding = new Padding(20),
          Resizable = false,
        };

        Label explanation = new Label
        {
          Text = $"Krill is suspended because its terms were introduced on {LastUpdateDate:d} and the plugin finished loading at least two months later. Krill will remain suspended until you accept the Obtania Agreement." + "\n  Please accept the Obtania Agreement to resume using Krill.",
          Wrap = WrapMode.Word,
        };

        Button open = new Button { Text = "View the Obtania Agreement" };
        open.Click += (s, e) => Application.Instance.Open(EulaUrls.HostedEula);

        Button quit = new Button { Text = "Quit Krill" };
        quit.Click += (s, e) => dialog.Close(true);

        // Quit is both the default and the abort button; it only closes the notice, and the
        // suspension stays because IsAccepted is unchanged.
        dialog.DefaultButton = quit;
        dialog.AbortButton = quit;

        StackLayout actions = new StackLayout
        {
          Orientation = Orientation.Horizontal,
          Spacing = 10,
          Items = { open, quit }
        };

        dialog.Content = new StackLayout
        {
          Spacing = 15,
          Items = { explanation, actions }
        };

        dialog.ShowModal(RhinoEtoApp.MainWindow);
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Krill: could not display the suspension notice: " + ex.Message);
      }
    }

    /// <summary>
    /// Date on or after which the plugin is suspended.
    /// </summary>
    internal static readonly DateTime ExpiryDate = new DateTime(2026, 11, 30);

    /// <summary>
    /// Both dates are substituted into the agreement text before hashing, so editing either one
    /// changes the hash and prompts again Members who had accepted.
    /// </summary>
    internal static readonly DateTime LastUpdateDate = new DateTime(2026, 6, 10);
  }
}
