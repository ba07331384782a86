/*
 * Builds the panel's settings page as WPF elements, along with the small group, row, switch and
 * dropdown builders it uses. RenderSettings clears SettingsList and appends groups in a fixed
 * order: your name and photos (or an unpaired account card), workspaces, optional shortcuts,
 * general options, paired phones, about, quit, and an encryption note. Each builder returns a new
 * element wired to a callback. Choices change state through the personal engine's preferences,
 * Installer, L or _spaces, and navigation goes through OpenSheet, GoTo and Ask. Both dropdown
 * pickers check the shared _openMenu key, so a second click on an open picker closes its menu.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using BelraTix.Core;

namespace BelraTix.Windows;

public partial class PanelWindow : Window
{
  void RenderSettings()
  {
    // Clearing first turns every call into a full rebuild, so calling it again after any change
    // shows current state without duplicating groups.
    SettingsList.Children.Clear();
    var personal = _spaces.Personal;
    var s = personal.Settings;
    // Only the Ready phase counts as paired; in every other phase the name and photo groups and
    // the phone group are left out.
    var paired = personal.Phase == Phase.Ready;

    if (paired)
    {
      // The known name wins; MemberName is shown only when KnownName is null.
      var me = _spaces.KnownName ?? _spaces.MemberName;
      SettingsList.Children.Add(Group(null, null,
        Tap("person", L.T("Your Name"), () => OpenSheet(Sheet.RenamePerson), value: me, chevron: true)));

      // count drives the Clear All row: with 12 photos it shows "12" and is enabled, and with 0 it
      // shows "Nothing to Clear" and is disabled.
      int count = personal.Photos.Count;
      // While _moving is set, a spinner replaces the Choose button, so no second folder choice can
      // be started. The desktop widget switch saves the preference first and then raises
      // DesktopWidgetSwitched with the new state.
      SettingsList.Children.Add(Group(L.T("Photos"), null,
        Row("folder", L.T("Save to"), ShortPath(personal.Library.PhotosDirectory),
            _moving ? (UIElement)new Spinner() : PushButton(L.T("Choose…"), ChooseFolder)),
        Row("clock", L.T("Keep Photos"), null, KeepPicker(personal.KeepDays)),
        Row("clipboard", L.T("Copy New Photos"), null,
            Switch(s.AutoCopy, on => personal.SetPreference(x => x.AutoCopy = on), L.T("Copy New Photos"))),
        Row("filter", L.T("Show Filters"), null,
            Switch(s.ShowFilters, on => personal.SetPreference(x => x.ShowFilters = on), L.T("Show Filters"))),
        Row("bell", L.T("Notifications"), null,
            Switch(s.Notify, on => personal.SetPreference(x => x.Notify = on), L.T("Notifications"))),
        Row("panel", L.T("Show Desktop Widget"), null,
            Switch(s.DesktopWidget, on => { personal.SetPreference(x => x.DesktopWidget = on); DesktopWidgetSwitched?.Invoke(on); }, L.T("Show Desktop Widget"))),
        Tap("trash", L.T("Clear All…"), () => AskClear(personal, Page.Settings), red: true,
            value: count > 0 ? $"{count}" : L.T("Nothing to Clear"), enabled: count > 0)));
    }
    else
    {
      // An unpaired device gets only the account card here, in place of the name and photo groups.
      SettingsList.Children.Add(AccountCard(personal));
    }

    // Each row's lambda captures its own space and stores it in _settingsWorkspace before
    // navigating, which tells the Workspace page which space to show. The people count appears
    // only when Info is non-null.
    var rows = new List<UIElement>();
    foreach (var space in _spaces.Workspaces)
      rows.Add(Tap("people", space.Name,
        () => { _settingsWorkspace = space; GoTo(Page.Workspace); },
        value: space.Info is { } info ? L.People(info) : null, chevron: true));
    // The create and join rows always follow the list, so this group has rows even when there are
    // no workspaces.
    rows.Add(Tap("plus", L.T("New Workspace…"), () => OpenSheet(Sheet.Create)));
    rows.Add(Tap("link", L.T("Join Workspace…"), () => OpenSheet(Sheet.Join)));
    SettingsList.Children.Add(Group(L.T("Workspaces"), null, rows.ToArray()));

    // ShortcutsGroup may return null, and then no group is added.
    if (ShortcutsGroup() is { } shortcutsGroup)
      SettingsList.Children.Add(shortcutsGroup);

    // The Open at Login switch reads and writes Installer.OpensAtLogin directly rather than going
    // through the engine's preferences.
    SettingsList.Children.Add(Group(null,
      L.T("If Windows asks, allow BelraTix on private networks. If you decline, syncing still works through the server."),
      Row("power", L.T("Open at Login"), null, Switch(Installer.OpensAtLogin, on => Installer.OpensAtLogin = on, L.T("Open at Login"))),
      Row("globe", L.T("Language"), null, LanguagePicker())));

    if (paired)
    {
      // With no phones the list holds a single null, so one row still appears. For example, two
      // phones give two rows plus the Add Phone row.
      var phones = (personal.Phones.Count > 0 ? personal.Phones.Select(p => (DeviceInfo?)p) : [null]).ToList();
      // A null phone shows "Your phone" and its Remove asks to unpair the whole engine, while a
      // real phone's Remove asks to remove only that device. Add Phone starts
      // PrepareAdditionalPairing without awaiting it and navigates straight away.
      SettingsList.Children.Add(Group(null, null, phones.Select(phone => Row("iphone", L.T("Device Paired"), phone?.Name ?? L.T("Your phone"),
        Plain(L.T("Remove"), () => Ask(phone is { } @do
          ? new ConfirmRequest(ConfirmKind.RemovePhone, personal, new List<LocalPhoto>(), Page.Settings, null, @do)
          : new ConfirmRequest(ConfirmKind.Unpair, personal, new List<LocalPhoto>(), Page.Settings, null)), red: true)))
        // The last row shows a fresh code on the Add Phone page, so one more phone can pair.
        .Append(Tap("plus", L.T("Add Phone…"), () => { _ = personal.PrepareAdditionalPairing(); GoTo(Page.AddPhone); }, chevron: true)).ToArray()));
    }

    // build is read once, so the version row and the support mail subject show the same number.
    // The subject is escaped because it is appended to a mailto URL.
    long build = Updater.CurrentBuild;
    SettingsList.Children.Add(Group(L.T("About"), null,
      Row("info", L.T("Version"), null,
          new TextBlock { Text = $"{Installer.Version} ({build})",
            Foreground = (Brush)FindResource("TextSecondary") }),
      Tap("mail", L.T("Contact Support"), () => OpenUrl("mailto:" + SupportAddress + "?subject=" +
        Uri.EscapeDataString($"BelraTix for Windows {Installer.Version} ({build})")), external: true),
      Tap("shield", L.T("Privacy Policy"), () => OpenUrl(PrivacyPolicy), external: true)));
    // An empty glyph together with center makes Row skip the icon and Tap pass no accessory, which
    // leaves the title alone and centred.
    SettingsList.Children.Add(Group(null, null, Tap("", L.T("Quit BelraTix"), () => Application.Current.Shutdown(), red: true, center: true)));
    // The negative top margin pulls the note up into the 18-unit bottom margin that every Group
    // leaves.
    var encrypted = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Center,
      Margin = new Thickness(0, -4, 0, 8),
      Opacity = 0.6
    };
    encrypted.Children.Add(new Glyph
    {
      Kind = "lock",
      Size = 13,
      Ink = (Brush)FindResource("TextSecondary"),
      Margin = new Thickness(0, 0, 5, 0)
    });
    encrypted.Children.Add(new TextBlock
    {
      Text = L.T("End-to-end encrypted"),
      FontSize = 12,
      Foreground = (Brush)FindResource("TextSecondary")
    });
    SettingsList.Children.Add(encrypted);
  }

  /// <summary>
  /// Logo, app name and a grey status dot with "Not paired" text, wrapped in an untitled Group so
  /// it matches the other cards.
  /// </summary>
  UIElement AccountCard(SyncEngine personal)
  {
    var dock = new DockPanel { Margin = new Thickness(12, 10, 12, 10) };
    var icon = new Image
    {
      Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Logo.png")),
      Width = 46,
      Height = 46
    };
    // High quality scaling keeps the logo smooth when it is drawn at 46 by 46.
    RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
    dock.Children.Add(icon);
    var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    text.Children.Add(new TextBlock { Text = "BelraTix", FontSize = 17, FontWeight = FontWeights.SemiBold });
    var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
    status.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = (Brush)FindResource("TextSecondary"), Margin = new Thickness(0, 1, 5, 0), VerticalAlignment = VerticalAlignment.Center });
    status.Children.Add(new TextBlock { Text = L.T("Not paired with a phone"), FontSize = 13,
      Foreground = (Brush)FindResource("TextSecondary"), TextTrimming = TextTrimming.CharacterEllipsis });
    text.Children.Add(status);
    dock.Children.Add(text);
    return Group(null, null, dock);
  }

  /// <summary>
  /// Shows the current setting through KeepLabel. A click toggles a dropdown of 7, 30 and 0, with 0
  /// drawn using the infinity glyph. Picking the current value only closes the menu. Any other
  /// value goes to ChooseKeepDays, whose task is not awaited.
  /// </summary>
  Button KeepPicker(int days)
  {
    Button button = PickerButton(KeepLabel(days), L.T("Keep Photos"));
    button.Click += (_, _) =>
    {
      // If the keep menu is already open, this click closes it instead of opening a second one.
      if (_openMenu == "keep") { CloseMenus(); return; }
      var stack = new StackPanel();
      foreach (int option in new[] { 7, 30, 0 })
      {
        int choice = option;
        stack.Children.Add(CheckRow(option == 0 ? "infinity" : "calendar", KeepLabel(option), option == days, () =>
        {
          CloseMenus();
          if (choice != days) ChooseKeepDays(choice);
        }));
      }
      var card = MenuCard(190, 16, new Thickness(6));
      card.Child = stack;
      OpenMenuAt(card, button, "keep", below: true, alignRight: true);
      button.Tag = "open";
    };
    return button;
  }

  // Shortening the window removes photos that are older than it. Say so, and
  // do nothing until the person agrees; lengthening it never removes anyone.
  async Task ChooseKeepDays(int days)
  {
    // Expired items are counted across every engine in _spaces.All, not just the personal one.
    // Three expired photos in one workspace are enough to require confirmation. The request
    // carries days, so the change can be applied once the person agrees.
    var expired = _spaces.All.Sum(engine => engine.ExpiredItems(days).Count);
    if (expired > 0)
    {
      Ask(new ConfirmRequest(ConfirmKind.EnableAutoDelete, _spaces.Personal, new List<LocalPhoto>(), Page.Settings, null, null, days));
      return;
    }
    // Nothing would be removed, so the change applies at once, and the re-render updates the
    // picker's label.
    await _spaces.SetKeepDays(days);
    Render();
  }

  Button LanguagePicker()
  {
    // Only two codes exist here; any state where L.Spanish is false is treated as English.
    string current = L.Spanish ? "es" : "en";
    Button button = PickerButton(current == "es" ? "Español" : "English", L.T("Language"));
    button.Click += (_, _) =>
    {
      if (_openMenu == "language") { CloseMenus(); return; }
      var stack = new StackPanel();
      foreach (var (code, name) in new[] { ("en", "English"), ("es", "Español") })
      {
        string choice = code;
        stack.Children.Add(CheckRow("globe", name, code == current, () =>
        {
          CloseMenus();
          if (choice == current) return;
          // Choosing a different language stores the choice and relaunches the app rather than
          // re-rendering this page.
          L.Choose(choice);
          ((App)Application.Current).Relaunch();
        }));
      }
      var card = MenuCard(190, 16, new Thickness(6));
      card.Child = stack;
      OpenMenuAt(card, button, "language", below: true, alignRight: true);
      button.Tag = "open";
    };
    return button;
  }

  /// <summary>
  /// Value text followed by an up-down glyph. The automation name joins the picker's name and
  /// value, for example "Language: English".
  /// </summary>
  Button PickerButton(string value, string name)
  {
    var content = new StackPanel { Orientation = Orientation.Horizontal };
    content.Children.Add(new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center });
    content.Children.Add(new Glyph
    {
      Kind = "updown", Size = 12, Weight = 2.4, Ink = (Brush)FindResource("TextSecondary"),
      Margin = new Thickness(6, 0, 0, 0)
    });
    var button = new Button { Style = (Style)FindResource("RectButton"), Content = content };
    System.Windows.Automation.AutomationProperties.SetName(button, name + ": " + value);
    return button;
  }

  // One choice inside a dropdown; a check mark at the right end marks the
  // current one.
  Button CheckRow(string glyph, string title, bool checkedNow, Action action)
  {
    var button = new Button { Style = (Style)FindResource("PlainButton"), Padding = new Thickness(0),
      Margin = new Thickness(0, 1, 0, 1) };
    // An implicit Border style placed in the button's own resources gives Border elements inside
    // it a corner radius of 10.
    button.Resources[typeof(Border)] = new Style(typeof(Border));
    ((Style)button.Resources[typeof(Border)]).Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(10)));
    // Besides the check mark, the current choice gets a faint white fill with alpha 0x17.
    if (checkedNow) button.Background = new SolidColorBrush(Color.FromArgb(0x17, 255, 255, 255));
    var row = new DockPanel { Margin = new Thickness(10, 0, 10, 0), Height = 34 };
    row.Children.Add(new Glyph { Kind = glyph, Size = 17, Ink = (Brush)FindResource("TextSecondary") });
    if (checkedNow)
    {
      var mark = new Glyph { Kind = "check", Size = 14, Weight = 2.6, Ink = (Brush)FindResource("Accent") };
      // The mark is docked right and added before the title, so the title, added last, fills the
      // remaining width.
      DockPanel.SetDock(mark, Dock.Right);
      row.Children.Add(mark);
    }
    row.Children.Add(new TextBlock { Text = title, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
    button.Content = row;
    button.Click += (_, _) => action();
    return button;
  }

  // Rows grouped in one rounded card, with hairlines between them.
  UIElement Group(string title, string footer, params UIElement[] rows)
  {
    // The title is omitted when null, the card when there are no rows, and the footer when null.
    // Hairlines go between rows only, so three rows make five children. Their 52-unit left inset
    // starts them after the icon column.
    var outer = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
    if (title is not null)
      outer.Children.Add(new TextBlock
      {
        Text = title, FontSize = 13, FontWeight = FontWeights.Medium,
        Foreground = (Brush)FindResource("TextSecondary"), Margin = new Thickness(14, 0, 0, 7)
      });
    var card = new StackPanel();
    for (int index = 0; index < rows.Length; index++)
    {
      card.Children.Add(rows[index]);
      if (index < rows.Length - 1)
        card.Children.Add(new Rectangle
        {
          Height = 1, Fill = (Brush)FindResource("Hairline"), Margin = new Thickness(52, 0, 0, 0)
        });
    }
    if (rows.Length > 0)
      outer.Children.Add(new Border
      {
        CornerRadius = new CornerRadius(14), Background = (Brush)FindResource("Group"),
        ClipToBounds = true,
        BorderBrush = (Brush)FindResource("Rim"), BorderThickness = new Thickness(1),
        Child = card
      });
    if (footer is not null)
      outer.Children.Add(new TextBlock
      {
        Text = footer, FontSize = 12, Foreground = (Brush)FindResource("TextSecondary"),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 7, 14, 0)
      });
    return outer;
  }

  // Unknown kinds still fall back to their text rather than disappearing.
  UIElement RowIcon(string glyph)
  {
    // When Glyph.Has is false, the string itself is drawn as text in the Icon style. It is 28 wide
    // like the vector glyph, so titles still line up.
    if (!Glyph.Has(glyph))
      return new TextBlock { Style = (Style)FindResource("Icon"), Text = glyph, FontSize = 17, Width = 28, Foreground = Ink, Opacity = .85 };
    return new Glyph { Kind = glyph, Size = 19, Weight = 1.6, Ink = Ink, Opacity = .85, Width = 28, Height = 19, Stretch = Stretch.Uniform };
  }

  UIElement Row(string glyph, string title, string detail, UIElement accessory, Brush titleColor = null, bool center = false)
  {
    var row = new DockPanel { Margin = new Thickness(12, 0, 12, 0), MinHeight = 46 };
    // Centred rows get no icon. The accessory is docked right and added before the labels so the
    // labels fill what is left. An accessory that is null or not a FrameworkElement is dropped.
    if (!center) row.Children.Add(RowIcon(glyph));
    if (accessory is FrameworkElement fe)
    {
      DockPanel.SetDock(fe, Dock.Right);
      fe.VerticalAlignment = VerticalAlignment.Center;
      row.Children.Add(fe);
    }
    var labels = new StackPanel
    {
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(center ? 0 : 12, 9, center ? 0 : 8, 9),
      HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Stretch
    };
    labels.Children.Add(new TextBlock { Text = title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis,
      Foreground = titleColor ?? (Brush)FindResource("Text") });
    if (detail is not null)
      labels.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = (Brush)FindResource("TextSecondary"), TextWrapping = TextWrapping.Wrap });
    row.Children.Add(labels);
    return row;
  }

  /// <summary>
  /// Shell execute lets Windows open mailto and web addresses with the default handlers. Any
  /// exception is swallowed, so a failed open does nothing.
  /// </summary>
  static void OpenUrl(string url)
  {
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    catch { }
  }

  // A settings row that performs an action. `red` colours the title as
  // destructive; `value` is the grey text at the trailing end. An arrow marks
  // rows that leave the app for the mail app or browser, a chevron rows that
  // open another screen.
  UIElement Tap(string glyph, string title, Action action, bool red = false, string value = null, bool chevron = false, string detail = null, bool external = false, bool enabled = true, bool center = false)
  {
    var button = new Button { Style = (Style)FindResource("PlainButton"), Padding = new Thickness(0), IsEnabled = enabled };
    button.Resources[typeof(Border)] = new Style(typeof(Border));
    ((Style)button.Resources[typeof(Border)]).Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(0)));
    var accessory = new StackPanel { Orientation = Orientation.Horizontal };
    if (value is not null)
      accessory.Children.Add(new TextBlock { Text = value, FontSize = 14,
        Foreground = (Brush)FindResource("TextSecondary"), VerticalAlignment = VerticalAlignment.Center });
    if (chevron)
      accessory.Children.Add(new Glyph { Kind = "chevright", Size = 13, Weight = 2.4, Ink = (Brush)FindResource("TextTertiary"),
        Margin = new Thickness(8, 0, 0, 0) });
    if (external)
      accessory.Children.Add(new Glyph { Kind = "openout", Size = 14, Ink = (Brush)FindResource("TextTertiary"),
        Margin = new Thickness(8, 0, 0, 0) });
    // Centred rows pass no accessory, so any value, chevron or arrow is left out for them.
    button.Content = Row(glyph, title, detail, center ? null : accessory, red ? (Brush)FindResource("Red") : null, center);
    if (center)
      ((DockPanel)button.Content).LastChildFill = true;
    // The value is appended after a comma for assistive tools, for example "Clear All…, 12".
    System.Windows.Automation.AutomationProperties.SetName(button, value is null ? title : title + ", " + value);
    button.Click += (_, _) => action();
    return button;
  }

  // A toggle styled as a switch; each click reports the new state.
  CheckBox Switch(bool on, Action<bool> changed, string name)
  {
    var box = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = on };
    System.Windows.Automation.AutomationProperties.SetName(box, name);
    // The handler is on Click rather than Checked or Unchecked, so setting IsChecked while
    // building does not call changed.
    box.Click += (_, _) => changed(box.IsChecked == true);
    return box;
  }

  /// <summary>
  /// A plain text button in the RectButton style that runs action on each click.
  /// </summary>
  Button PushButton(string text, Action action)
  {
    var button = new Button { Style = (Style)FindResource("RectButton") };
    button.Content = new TextBlock { Text = text };
    button.Click += (_, _) => action();
    return button;
  }
}
