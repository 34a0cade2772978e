/*
 * Captures one key combination as a HotKeyCode in a modal dialog. The text box shows the passed
 * code's prompt and takes focus on load. Each non-modifier key pressed there replaces Code with
 * that key and the modifiers held at that moment, then updates the prompt. OK closes with
 * DialogResult true and Cancel with false; Code keeps the last capture either way, so the caller
 * must check the result before using it.
 */
using System.Windows;
using System.Windows.Input;
using RenlaVia.Model.HotKey;
using RenlaVia.Utils;

namespace Presenter.Windows
{
    /// <summary>
    /// Edits a customized key of the remote: the next key pressed, with the modifiers held down,
    /// becomes the code; OK returns it.
    /// </summary>
    public partial class CustomWindow : Window
    {
        internal HotKeyCode Code { get; private set; }

        internal CustomWindow(HotKeyCode code)
        {
            InitializeComponent();
            Title = StaticMethods.GetResource("ApplicationName");
            buttonOK.Content = StaticMethods.GetResource("lblbuttonOK");
            buttonCancel.Content = StaticMethods.GetResource("lblbuttonCancel");
            // If no key is pressed, OK returns the passed code unchanged.
            Code = code;
            textKey.Text = code.Prompt();
            Loaded += (s, e) => textKey.Focus();
        }

        private void OnKeyCapture(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+F4 arrives as System with SystemKey F4.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier alone is no key yet.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftShift || key == Key.RightShift ||
                key == Key.LeftAlt || key == Key.RightAlt || key == Key.LWin || key == Key.RWin)
            {
                return;
            }
            // Each held modifier sets its own bit, so Ctrl+Shift+S gives Control|Shift with the
            // key S.
            byte modifiers = HotKeyModifiers.None;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) modifiers |= HotKeyModifiers.Control;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) modifiers |= HotKeyModifiers.Shift;
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) modifiers |= HotKeyModifiers.Alter;
            if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0) modifiers |= HotKeyModifiers.Windows;
            Code = new HotKeyCode(key, modifiers);
            textKey.Text = Code.Prompt();
        }

        private void buttonOKClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void buttonCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
