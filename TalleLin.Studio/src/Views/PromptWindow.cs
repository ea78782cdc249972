/*
 * Builds small modal prompts entirely in code: each static factory creates a window with the given
 * title, fills the shared body panel with text and input controls, and adds OK and Cancel buttons
 * through AddButton. The window's result is the string passed to Close. OK gives an empty string
 * or the entered text, while Cancel or Escape give null, so callers can tell a cancelled prompt
 * from an empty answer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Views
{
    // Small modals: info/confirm, single text input, and password entry (optional
    // second field). Closed with Close(text-or-null).
    public sealed partial class PromptWindow : Window
    {
        /// <summary>
        /// On OK this always closes with an empty string. An error message is drawn in red, and
        /// otherwise the text keeps the default colour.
        /// </summary>
        public static PromptWindow Message(string title, string message, bool isError)
        {
            var window = new PromptWindow(title);
            var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
            if (isError)
                text.Foreground = new SolidColorBrush(Color.FromRgb(209, 52, 56));
            window._body.Children.Add(text);
            // This is the only button and it is the default, so Enter confirms it. Escape still
            // closes with null through OnKeyDown.
            window.AddButton(Strings.ButtonOk, true, () => window.Close(string.Empty));
            return window;
        }

        public static PromptWindow Confirm(string title, string message, string? sql)
        {
            var window = new PromptWindow(title);
            window._body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            // With no SQL the dialog shows only the message. With SQL it widens to 640 and adds a
            // read-only, wrapped monospace preview capped at 320 high.
            if (sql != null)
            {
                window.Width = 640;
                window._body.Children.Add(new TextBox
                {
                    Text = sql,
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 320,
                    FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,monospace")
                });
            }
            window.AddButton(Strings.ButtonOk, true, () => window.Close(string.Empty));
            window.AddButton(Strings.ButtonCancel, false, () => window.Close(null));
            return window;
        }

        public static PromptWindow Text(string title, string label, string initial)
        {
            var window = new PromptWindow(title);
            var box = new TextBox { Text = initial };
            window._body.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            window._body.Children.Add(box);
            // A null Text becomes an empty string, so OK never returns null and stays distinct
            // from Cancel.
            window.AddButton(Strings.ButtonOk, true, () => window.Close(box.Text ?? string.Empty));
            window.AddButton(Strings.ButtonCancel, false, () => window.Close(null));
            // Focus and selection wait for Opened so the box is shown when it takes focus, and
            // typing then replaces the initial value.
            window.Opened += (_, _) =>
            {
                box.Focus();
                box.SelectAll();
            };
            return window;
        }

        public static PromptWindow Password(string title, string message, bool confirm)
        {
            var window = new PromptWindow(title);
            var first = new TextBox { PasswordChar = '●', RevealPassword = false };
            // The second box is always created but is added to the body and made visible only when
            // confirm is set.
            var second = new TextBox { PasswordChar = '●', IsVisible = confirm };
            window._body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            window._body.Children.Add(new TextBlock { Text = Strings.PasswordLabel });
            window._body.Children.Add(first);
            if (confirm)
            {
                window._body.Children.Add(new TextBlock { Text = Strings.PasswordConfirmLabel });
                window._body.Children.Add(second);
            }
            window._body.Children.Add(new TextBlock { Text = Strings.PasswordNotSaved, Classes = { "hint" } });

            window.AddButton(Strings.ButtonOk, true, () =>
            {
                // Without confirm the second box is never compared. On a mismatch the window stays
                // open and shows the error text, which then remains visible until the window
                // closes.
                if (confirm && first.Text != second.Text)
                {
                    window._error.Text = Strings.PasswordMismatch;
                    window._error.IsVisible = true;
                    return;
                }
                window.Close(first.Text ?? string.Empty);
            });
            window.AddButton(Strings.ButtonCancel, false, () => window.Close(null));
            window.Opened += (_, _) => first.Focus();
            return window;
        }

        private readonly StackPanel _body;
        private readonly StackPanel _buttons;
        private readonly TextBlock _error;

        /// <summary>
        /// Lays out the body over the hidden error line and the buttons, right-aligned at the
        /// bottom; the factories fill the body and add the buttons.
        /// </summary>
        private PromptWindow(string title)
        {
            Title = title;
            Width = 440;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _body = new StackPanel { Spacing = 8 };
            _error = new TextBlock { Classes = { "error" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
            _buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The first bottom-docked child sits lowest, so the error line shows above the buttons.
            Content = new DockPanel
            {
                Margin = new Thickness(20),
                Children = { Dock(_buttons, Avalonia.Controls.Dock.Bottom), Dock(_error, Avalonia.Controls.Dock.Bottom), _body }
            };
            KeyDown += OnKeyDown;
        }

        /// <summary>
        /// Sets the docking side, and a bottom-docked control gets a 12 top margin to separate it
        /// from the content above.
        /// </summary>
        private static Control Dock(Control control, Dock dock)
        {
            DockPanel.SetDock(control, dock);
            if (dock == Avalonia.Controls.Dock.Bottom)
            {
                control.Margin = new Thickness(0, 12, 0, 0);
            }
            return control;
        }

        private void AddButton(string text, bool isDefault, System.Action click)
        {
            var button = new Button
            {
                Content = text,
                IsDefault = isDefault,
                IsCancel = !isDefault && _buttons.Children.Count > 0,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (isDefault)
            {
                button.Classes.Add("accent");
            }
            button.Click += (_, _) => click();
            _buttons.Children.Add(button);
        }

        /// <summary>
        /// Escape closes with null for every prompt kind, the same result as Cancel.
        /// </summary>
        private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                Close(null);
            }
        }
    }
}
