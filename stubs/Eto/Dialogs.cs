// Stand-in for Eto.Forms windows, dialogs and message boxes (the UI toolkit Krill's panels use); see README "Stand-ins".
// Nobody is at a screen: a modal dialog returns at once with its Result (its default), a message box
// with its cancel answer, and file, folder and colour dialogs with Cancel, unless the host queued the user's answer.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }

    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }

    public enum MessageBoxType { Information, Warning, Error, Question }

    public enum MessageBoxDefaultButton { Default, OK, Cancel, Yes, No }

    public abstract class Window : Panel
    {
        public string Title { get; set; }
        public bool Resizable { get; set; }
        public Size MinimumSize { get; set; }
        public Size ClientSize { get; set; }

        public void Close()
        {
        }
    }

    public class Form : Window
    {
    }

    public class Dialog : Window
    {
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }
        public Collection<Button> PositiveButtons { get; } = new Collection<Button>();
        public Collection<Button> NegativeButtons { get; } = new Collection<Button>();

        public override IEnumerable<Control> Controls => base.Controls.Concat(PositiveButtons).Concat(NegativeButtons);

        // Host hook: the host (a test) may act as the user while a modal dialog is up; by default nobody does.
        public static Action<Dialog> ModalUser { get; set; }

        // Nobody is at a screen: the dialog closes as soon as it is shown (after the host's user, if any, acted on it).
        public void ShowModal(Control owner = null) => ModalUser?.Invoke(this);
    }

    public class Dialog<T> : Dialog
    {
        public T Result { get; set; }

        public new T ShowModal(Control owner = null)
        {
            base.ShowModal(owner);
            return Result;
        }

        public void Close(T result)
        {
            Result = result;
            Close();
        }
    }

    public static class MessageBox
    {
        // Host hook: the answers a user would give, one a message box.
        public static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();

        // Nobody is at a screen: unless the host queued an answer, it is the one Escape gives (Cancel, or No when there is no Cancel).
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons,
            MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
            => Answers.Count > 0 ? Answers.Dequeue() : buttons switch
            {
                MessageBoxButtons.OK => DialogResult.Ok,
                MessageBoxButtons.YesNo => DialogResult.No,
                _ => DialogResult.Cancel
            };

        public static DialogResult Show(string text, string caption, MessageBoxType type = MessageBoxType.Information)
            => Show(text, caption, MessageBoxButtons.OK, type);

        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons,
            MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
            => Show(text, caption, buttons, type, defaultButton);

        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type = MessageBoxType.Information)
            => Show(text, caption, MessageBoxButtons.OK, type);
    }

    public class SelectFolderDialog
    {
        public string Title { get; set; }
        public string Directory { get; set; }

        // Host hook: the folders a user would pick, one a dialog; with none queued the dialog cancels.
        public static readonly Queue<string> Folders = new Queue<string>();

        public DialogResult ShowDialog(Control parent)
        {
            if (Folders.Count == 0) return DialogResult.Cancel;
            Directory = Folders.Dequeue();
            return DialogResult.Ok;
        }
    }

    public class ColorDialog
    {
        public Color Color { get; set; }

        public DialogResult ShowDialog(Control parent) => DialogResult.Cancel;
    }
}
