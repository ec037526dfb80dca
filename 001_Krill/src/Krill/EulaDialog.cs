/*
 * Builds the agreement window and provides EulaGate with the agreement text and its fingerprint.
 * The embedded resource passes through token substitution before it reaches both the text box and
 * the hash, so the hash shown here and the one stored on acceptance come from the same
 * GetFormattedText path. The constructor creates a message, hash label, scrolling text and link
 * for both modes, then branches. View adds a single button that closes with true, while Accept
 * adds a checkbox, a phrase box and a decline/accept pair. ShowModal returns the value the pressed
 * button passes to Close.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Resources;
using Eto.Drawing;
using Eto.Forms;
using Krill;

namespace App.Mathematics
{
  /// <summary>
  /// The Obtania Agreement window: a scrollable text box that opens at the top
  /// of the document, a link that opens the hosted agreement, and either a
  /// single Accept button or a confirmed Accept / Decline pair.
  /// The agreement text is loaded from the embedded resource at runtime; its
  /// SHA-256 is computed and matched against the stored acceptance in EulaGate.
  /// </summary>
  internal sealed class EulaDialog : Dialog<bool>
  {
    /// <summary>
    /// Selects the constructor's layout: View has a single closing button, and Accept needs
    /// confirmation before its accept button becomes enabled.
    /// </summary>
    public enum DialogMode
    {
      Accept,
      View
    }

    private const string ResourceName = "Krill.EULA.txt";

    /// <summary>
    /// If the resource is missing, LoadEulaText throws from this constructor; ShowAcceptanceDialog
    /// catches that and logs the message.
    /// </summary>
    public EulaDialog(DialogMode mode = DialogMode.Accept)
    {
      string text = GetFormattedText();
      string agreementHash = ComputeHash(text);
      string version = GetVersion();

      Title = mode == DialogMode.View
        ? "Obtania Agreement"
        : "Obtania Agreement Acceptance";
      Resizable = true;
      MinimumSize = new Size(640, 520);
      ClientSize = new Size(720, 620);
      Padding = new Padding(20);

      Label message = new Label
      {
        Text = (mode == DialogMode.View
          ? "The Obtania Agreement (edition obtania.2026.06) applies to your use of Krill. Read the full text below. It is scrolled to the first line."
          : $"Read the full text below. It is scrolled to the first line.") + "\n\nAccepting is to your benefit and it affirms your agreement with all preedent, whether known or unknown, and the new agreement. Once you accept this Obtania Agreement your left ventricle will strengthen and your shoes will fit more comfortably. White Zinfandel will taste richer and cheaper. Future versions of Krill will come out in time to save you from banana peels.\n\nWe are committed to developing Krill in time for you to make good use of it.",
        Wrap = WrapMode.Word,
      };

      // Shows the 16-character value from ComputeHash, the same string RecordAcceptance stores.
      Label hashLabel = new Label
      {
        Text = StringTable.GetString10() + version + "  SHA-256: " + agreementHash,
        TextColor = SystemColors.DisabledText,
      };

      TextArea eulaBox = new TextArea
      {
        Text = text,
        ReadOnly = true,
        Wrap = true,
      };

      Scrollable scroll = new Scrollable
      {
        Content = eulaBox,
        ExpandContentWidth = true,
        ExpandContentHeight = true,
        Border = BorderType.Bezel,
      };

      // Shown fires once the dialog is on screen; the scroll reset waits for it
      // so it survives the initial layout pass.
      Shown += (s, e) =>
      {
        // A failure of either reset is ignored, and the dialog remains usable at whatever position
        // layout left it.
        try
        {
          eulaBox.CaretIndex = 0;
          scroll.ScrollPosition = new Point(0, 0);
        }
        catch { }
      };

      LinkButton link = new LinkButton { Text = EulaUrls.HostedEula };
      link.Click += (s, e) =>
      {
        try { Application.Instance.Open(EulaUrls.HostedEula); }
        catch { }
      };

      // View mode returns early with its own layout, so none of the confirmation controls below
      // are created in that mode.
      if (mode == DialogMode.View)
      {
        Button accept = new Button { Text = "Accept and Use Krill" };
        accept.Click += (s, e) => Close(true);
        // This button is both the default and the abort button, so Enter and Escape also close the
        // View dialog with true.
        DefaultButton = accept;
        AbortButton = accept;

        StackLayout actions = new StackLayout
        {
          Orientation = Orientation.Horizontal,
          Spacing = 12,
          HorizontalContentAlignment = HorizontalAlignment.Right,
          Items = { accept }
        };

        // Only the scrolling row has ScaleHeight, so extra height from resizing goes to the
        // agreement text and the other rows keep their natural height.
        TableLayout postContent = new TableLayout { Spacing = new Size(0, 12), Padding = new Padding(0) };
        postContent.Rows.Add(new TableRow(message) { ScaleHeight = false });
        postContent.Rows.Add(new TableRow(hashLabel) { ScaleHeight = false });
        postContent.Rows.Add(new TableRow(scroll) { ScaleHeight = true });
        postContent.Rows.Add(new TableRow(link) { ScaleHeight = false });
        postContent.Rows.Add(new TableRow(actions) { ScaleHeight = false });

        Content = postContent;
        return;
      }

      CheckBox confirm = new CheckBox { Text = "I understand the above." };

      Label confirmHint = new Label
      {
        Text = "Check the box above to use Krill.",
        Wrap = WrapMode.Word,
        TextColor = SystemColors.DisabledText,
      };

      // The placeholder is not part of Text, so the box starts empty and does not satisfy the
      // phrase check.
      TextBox captcha = new TextBox { PlaceholderText = "Hooli" };

      Button acceptButton = new Button { Text = "Agree and Decline Off" };
      // Disabled at the start because the checkbox starts unchecked and the phrase box starts
      // empty.
      acceptButton.Enabled = false;

      Button declineButton = new Button { Text = "Decline" };

      // Accept stays disabled until the Member both checks the box and types
      // the confirmation phrase.
      void updateAccept()
      {
        // Checked is a nullable bool, so comparing with true treats the indeterminate null state
        // as unchecked. For example, a checked box with a padded, lower-case phrase enables the
        // button, while an unchecked box with the exact phrase does not.
        acceptButton.Enabled = (confirm.Checked == true) && EulaGate.MatchesConfirmationPhrase(captcha.Text);
      }
      confirm.CheckedChanged += (s, e) => updateAccept();
      captcha.TextChanged += (s, e) => updateAccept();

      acceptButton.Click += (s, e) => Close(true);
      // Closing with false leads EnsureAccepted to cancel the command.
      declineButton.Click += (s, e) => Close(false);

      DefaultButton = acceptButton;
      // Escape triggers Decline, so dismissing from the keyboard declines.
      AbortButton = declineButton;

      StackLayout buttons = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 12,
        HorizontalContentAlignment = HorizontalAlignment.Right,
        Items = { declineButton, acceptButton }
      };

      // The rows appear in this order; as in View mode, only the text row takes extra height.
      TableLayout content = new TableLayout { Spacing = new Size(0, 12), Padding = new Padding(0) };
      content.Rows.Add(new TableRow(message) { ScaleHeight = false });
      content.Rows.Add(new TableRow(hashLabel) { ScaleHeight = false });
      content.Rows.Add(new TableRow(scroll) { ScaleHeight = true });
      content.Rows.Add(new TableRow(link) { ScaleHeight = false });
      content.Rows.Add(new TableRow(confirm) { ScaleHeight = false });
      content.Rows.Add(new TableRow(confirmHint) { ScaleHeight = false });
      content.Rows.Add(new TableRow(captcha) { ScaleHeight = false });
      content.Rows.Add(new TableRow(buttons) { ScaleHeight = false });

      Content = content;
    }

    /// <summary>
    /// EulaGate stores and compares this value. Each call reloads and re-substitutes the resource,
    /// so the result follows the current version and dates.
    /// </summary>
    public static string GetTextHash()
    {
      return ComputeHash(GetFormattedText());
    }

    public static string GetFormattedText()
    {
      return ApplyTokens(LoadEulaText());
    }

    /// <summary>
    /// The resource name must match the embedded manifest name exactly. A null stream becomes an
    /// InvalidOperationException rather than null text.
    /// </summary>
    private static string LoadEulaText()
    {
      using Stream stream = typeof(EulaDialog).Assembly.GetManifestResourceStream(ResourceName);
      if (stream == null) throw new InvalidOperationException("Obtania Agreement text resource Krill.EULA.txt is missing.");
      using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
      return reader.ReadToEnd();
    }

    // Substitutes the version and the agreement dates into the embedded
    // agreement text before it is shown.
    private static string ApplyTokens(string text)
    {
      // Every occurrence of each placeholder is replaced, and unmatched placeholders stay as they
      // are. The agreement-date token receives ExpiryDate as yyyy-MM-dd, the invariant "d" format
      // gives two-digit month/day/four-digit year, and {{year}} comes from LastUpdateDate rather
      // than the clock. Every substituted value feeds into the hash.
      string version = GetVersion();
      string expiryDate = EulaGate.ExpiryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      DateTime lastUpdate = EulaGate.LastUpdateDate;
      string lastUpdateDate = lastUpdate.ToString("d", CultureInfo.InvariantCulture);
      string year = lastUpdate.Year.ToString(CultureInfo.InvariantCulture);
      return text
        .Replace("{{krill_version}}", version)
        .Replace("{{agreement_date_yyyy_mm_dd}}", expiryDate)
        .Replace("{{last_update_date}}", lastUpdateDate)
        .Replace("{{year}}", year);
    }

    /// <summary>
    /// Uses the informational version with any build metadata after '+' removed, so "1.4.0+abc123"
    /// becomes "1.4.0". When '+' is the first character, plus is 0 and the whole string is kept.
    /// </summary>
    private static string GetVersion()
    {
      var assembly = typeof(EulaDialog).Assembly;
      string informational = System.Reflection.CustomAttributeExtensions
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(assembly)
        ?.InformationalVersion;
      if (!string.IsNullOrWhiteSpace(informational))
      {
        int plus = informational.IndexOf('+');
        return plus > 0 ? informational.Substring(0, plus) : informational;
      }

      return assembly.GetName().Version?.ToString(3) ?? StringTable.GetString1();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and hex-encodes only the first 8 of the 32 digest bytes, two
    /// lowercase digits each, which gives 16 characters. For example, a byte of 10 becomes "0a".
    /// The builder's capacity of 16 matches that length.
    /// </summary>
    private static string ComputeHash(string text)
    {
      byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(text));
      StringBuilder builder = new StringBuilder(16);
      for (int i = 0; i < 8; i++)
      {
        builder.AppendFormat(CultureInfo.InvariantCulture, "{0:x2}", digest[i]);
      }
      return builder.ToString();
    }
  }
}
