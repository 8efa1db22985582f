/*
 * Builds two WPF dialogs entirely in code: a question about what closing the main window should
 * do, and an editor for a Telegram routing rule. Each dialog closes itself by setting
 * DialogResult, which returns the outcome to the caller of ShowDialog, while the detailed answer
 * is kept in properties read afterwards: Choice, or TelegramEnabled and TelegramPath. Both pick up
 * their look from resource keys such as "HelpText", so the application resources must define them.
 * Escape is caught in PreviewKeyDown, which tunnels, so it wins over whatever control has focus.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProxySwitcher.Core;
using Microsoft.Win32;

namespace ProxySwitcher;

/// <summary>
/// Cancel is 0, the enum's default value, which matches the starting value of
/// CloseChoiceDialog.Choice.
/// </summary>
internal enum WindowCloseChoice
{
    Close = 1,
    MinimizeOnce = 2,
    AlwaysMinimize = 3,
    Cancel = 0
}

internal sealed class CloseChoiceDialog : Window
{
    /// <summary>
    /// Stays Cancel when the window is closed without pressing a button, for example with the
    /// title-bar close button; ShowDialog then returns false.
    /// </summary>
    internal WindowCloseChoice Choice { get; private set; } = WindowCloseChoice.Cancel;
    /// <summary>
    /// One button per choice, filled in the constructor's loop; Add would throw if the actions
    /// array listed a choice twice.
    /// </summary>
    internal Dictionary<WindowCloseChoice, System.Windows.Controls.Button> Buttons { get; } = [];

    internal CloseChoiceDialog(bool trayAvailable)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Закрыть ProxySwitcher?";
        Width = 450;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = panel;
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Что сделать с окном?",
            FontSize = 22, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var description = new System.Windows.Controls.TextBlock
        {
            Text = "В трее соединение и несохранённые изменения сохраняются. Закрытие приложения останавливает прокси.",
            Margin = new Thickness(0, 0, 0, 18)
        };
        description.SetResourceReference(FrameworkElement.StyleProperty, "HelpText");
        panel.Children.Add(description);

        (string Text, WindowCloseChoice Choice)[] actions =
        [
            ("Закрыть приложение", WindowCloseChoice.Close),
            ("Свернуть в трей один раз", WindowCloseChoice.MinimizeOnce),
            ("Всегда сворачивать в трей", WindowCloseChoice.AlwaysMinimize),
            ("Отмена", WindowCloseChoice.Cancel)
        ];
        // The same loop creates, wires and records each button, so the button order on screen
        // follows the actions array.
        foreach (var (text, action) in actions)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 8),
                // Without a tray icon, only the choices that don't need it are offered.
                IsEnabled = trayAvailable ||
                    (action is WindowCloseChoice.Close or WindowCloseChoice.Cancel)
            };
            button.Click += (_, _) => Choose(action);
            panel.Children.Add(button);
            Buttons.Add(action, button);
        }
        // The note explains why the two tray buttons are greyed out.
        if (!trayAvailable)
        {
            var note = new System.Windows.Controls.TextBlock
            {
                Text = "Значок трея недоступен. Сворачивание сейчас невозможно."
            };
            note.SetResourceReference(FrameworkElement.StyleProperty, "HelpText");
            panel.Children.Add(note);
        }
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Choose(WindowCloseChoice.Cancel);
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Setting DialogResult closes the window, and it only works while the window is shown with
    /// ShowDialog. Cancel gives false and every other choice gives true, so a caller can test
    /// ShowDialog() == true and then read Choice. Choose can also be called directly, and nothing
    /// here checks tray availability on that path.
    /// </summary>
    internal void Choose(WindowCloseChoice choice)
    {
        Choice = choice;
        DialogResult = choice != WindowCloseChoice.Cancel;
    }
}

internal sealed class TelegramRuleEditor : Window
{
    internal System.Windows.Controls.CheckBox EnabledInput { get; }
    internal System.Windows.Controls.TextBox PathInput { get; }
    internal System.Windows.Controls.TextBlock ValidationText { get; }
    internal System.Windows.Controls.Button SaveButton { get; }
    internal System.Windows.Controls.Button CancelButton { get; }
    /// <summary>
    /// TelegramEnabled and TelegramPath start as the values passed in and are overwritten only by a
    /// save that passes validation. After Cancel or Escape they still hold the original values.
    /// </summary>
    internal bool TelegramEnabled { get; private set; }
    internal string TelegramPath { get; private set; }

    internal TelegramRuleEditor(bool enabled, string path)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "Правило Telegram";
        Width = 540;
        MinWidth = 420; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        TelegramEnabled = enabled;
        TelegramPath = path;

        var root = new StackPanel { Margin = new Thickness(24) };
        Content = root;
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Telegram",
            FontSize = 24, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 18)
        });

        EnabledInput = new System.Windows.Controls.CheckBox
        {
            Content = "Направлять IPv4 Telegram через прокси",
            IsChecked = enabled,
            Margin = new Thickness(0,0,0,18)
        };
        root.Children.Add(EnabledInput);

        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Путь к программе (необязательно)",
            Margin = new Thickness(0, 0, 0, 6)
        });
        PathInput = new System.Windows.Controls.TextBox
        {
            Text = path,
            MinWidth = 80
        };
        AutomationProperties.SetName(PathInput,"Путь к программе Telegram");
        // The first column has star width and takes the remaining space for the path box, which
        // stays in column 0 by default. The Auto column sizes to the browse button.
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(PathInput);

        var browse = new System.Windows.Controls.Button { Content = "Выбрать…", Margin = new Thickness(8, 0, 0, 0) };
        System.Windows.Controls.Grid.SetColumn(browse, 1);
        grid.Children.Add(browse);
        // The picked file only fills the text box. It is still checked by ValidateTelegramPath
        // when the user saves, the same as typed text.
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Выберите программу Telegram",
                Filter = "Программы (*.exe)|*.exe",
                CheckFileExists = true,
                Multiselect = false
            };
            // ShowDialog returns bool?, so the comparison with true also rejects null.
            if (dialog.ShowDialog(this) == true) PathInput.Text = dialog.FileName;
        };
        root.Children.Add(grid);

        var help = new System.Windows.Controls.TextBlock
        {
            Text = "Пустой путь — все процессы Telegram.exe. Полный путь точнее выбирает программу. Встроенный прокси Telegram нужно выключить. IPv6 остаётся вне приложения.",
            Margin = new Thickness(0, 10, 0, 12)
        };
        help.SetResourceReference(FrameworkElement.StyleProperty, "HelpText");
        root.Children.Add(help);
        ValidationText = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        ValidationText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "ErrorBrush");
        root.Children.Add(ValidationText);

        var buttons = new System.Windows.Controls.WrapPanel();
        root.Children.Add(buttons);
        // IsDefault makes Enter trigger the save handler from anywhere in the dialog.
        SaveButton = new System.Windows.Controls.Button { Content = "Применить к черновику", IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        SaveButton.SetResourceReference(FrameworkElement.StyleProperty, "AccentButton");
        buttons.Children.Add(SaveButton);
        CancelButton = new System.Windows.Controls.Button { Content = "Отмена", Margin = new Thickness(0) };
        buttons.Children.Add(CancelButton);
        // Any ArgumentException from ValidateTelegramPath leaves both properties unchanged and the
        // dialog open with an error. The path is assigned before the checkbox state so that
        // nothing is stored unless validation succeeds. Other exception types are not caught here.
        SaveButton.Click += (_,_)=>
        {
            try
            {
                TelegramPath=ConfigBuilder.ValidateTelegramPath(PathInput.Text);
                TelegramEnabled=EnabledInput.IsChecked==true;
                DialogResult=true;
            }
            catch(ArgumentException)
            {
                ValidationText.Text="Укажите полный путь с буквой диска к .exe без параметров. Сетевые пути, маски и device paths не поддерживаются.";
            }
        };
        // CancelButton is not marked IsCancel, so Escape is handled separately below.
        CancelButton.Click += (_,_)=>DialogResult=false;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                DialogResult = false; e.Handled = true;
            }
        };
    }
}
