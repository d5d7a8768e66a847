// Stand-in for the phone (stubs/Device): starts the app as Android does, shows the screen as text, acts on one command a line.
using System.Collections;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Stubs;

namespace Obrilia.Device;

public sealed class Phone
{
    readonly UiLoop _ui = new();
    readonly List<string> _events = new();

    public Phone(string dataDirectory, string? microphoneFile = null, string? speakerFile = null)
    {
        Directory.CreateDirectory(dataDirectory);
        DeviceHost.DataDirectory = Path.GetFullPath(dataDirectory);
        DeviceHost.MicrophoneFile = microphoneFile is null ? null : Path.GetFullPath(microphoneFile);
        DeviceHost.SpeakerFile = speakerFile is null ? null : Path.GetFullPath(speakerFile);
        DeviceHost.UiContext = _ui;
        _ = HttpWatch.InFlight; // listens to the app's HTTP requests from here on
        DeviceHost.Shown += text => { lock (_events) _events.Add(text); };
    }

    public string Start()
    {
        _ui.Send(_ => DeviceHost.StartApp(typeof(Obrilia.App).Assembly), null);
        return Screen(settle: true);
    }

    public void Stop() => _ui.Send(_ => DeviceHost.StopApp(), null);

    // The app's process dies (tests): the next start is a cold one.
    public void Kill() => _ui.Send(_ => DeviceHost.KillApp(), null);

    public void OnUi(Action action) => _ui.Send(_ => action(), null);

    // Runs one command and returns what the phone shows afterwards.
    public string Run(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return string.Empty;

        var verb = parts[0].ToLowerInvariant();
        var arg = parts.Length > 1 ? line.Trim().Substring(parts[0].Length).Trim() : string.Empty;
        string? error = null;
        switch (verb)
        {
            case "screen":
                break;
            case "wait":
                Thread.Sleep(int.TryParse(arg, out var ms) ? ms : 1000);
                break;
            case "answer":
                error = OnUi(() => DeviceHost.AnswerAlert(arg) ? null : $"no alert button '{arg}'");
                break;
            case "file":
                error = OnUi(() => DeviceHost.AnswerPick(arg.Equals("cancel", StringComparison.OrdinalIgnoreCase) ? null : Path.GetFullPath(arg)) ? null : "no file picker open");
                break;
            case "back":
                OnUi(() => { DeviceHost.Back(); return null; });
                break;
            case "link":
                error = OnUi(() =>
                {
                    var intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                    intent.SetData(Android.Net.Uri.Parse(arg));
                    DeviceHost.DeliverIntent(intent);
                    return null;
                });
                break;
            default:
                error = OnUi(() => Act(verb, parts));
                break;
        }

        return (error is null ? string.Empty : $"! {error}\n") + Screen(settle: true);
    }

    string? OnUi(Func<string?> action)
    {
        string? result = null;
        _ui.Send(_ => result = action(), null);
        return result;
    }

    string? Act(string verb, string[] parts)
    {
        if (parts.Length < 2)
            return $"{verb}: what?";

        var target = parts[1];
        var rest = parts.Length > 2 ? parts[2] : string.Empty;
        if (verb == "tap")
            target = string.Join(' ', parts.Skip(1));

        var element = Find(target);
        if (element is null)
            return $"nothing named or showing '{target}'";

        switch (verb)
        {
            case "tap":
                return Tap(element);
            case "type" when element is Entry input:
                input.Text = rest;
                return null;
            case "complete" when element is Entry entry:
                entry.SendCompleted();
                return null;
            case "check" when element is CheckBox box:
                box.IsChecked = !box.IsChecked;
                return null;
            case "pick" when element is Picker picker:
                var items = (picker.ItemsSource ?? Array.Empty<object>()).Cast<object>().Select(i => i?.ToString()).ToList();
                var index = items.FindIndex(i => string.Equals(i, rest, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    return $"'{rest}' is not in {target}";
                picker.SelectedIndex = index;
                return null;
            case "select" when element is CollectionView list:
                var all = (list.ItemsSource ?? Array.Empty<object>()).Cast<object>().ToList();
                if (!int.TryParse(rest, out var at) || at < 0 || at >= all.Count)
                    return $"no item {rest} in {target}";
                list.SelectedItem = all[at];
                return null;
            case "swipe":
                // A swipe always moves 100 units, and any word but "left" counts as right. It
                // sends a single Running update, where a finger on the device gives many.
                var totalX = rest.Equals("left", StringComparison.OrdinalIgnoreCase) ? -100d : 100d;
                for (Element? e = element; e is not null; e = e.Parent)
                {
                    var pan = (e as View)?.GestureRecognizers.OfType<PanGestureRecognizer>().FirstOrDefault();
                    if (pan is null)
                        continue;
                    pan.SendPan((View)e, GestureStatus.Started, 0, 0);
                    pan.SendPan((View)e, GestureStatus.Running, totalX, 0);
                    pan.SendPan((View)e, GestureStatus.Completed, totalX, 0);
                    return null;
                }
                return $"{target} can't be swiped";
            default:
                return $"can't {verb} {target}";
        }
    }

    static string? Tap(Element element)
    {
        if (element is VisualElement { IsEnabled: false })
            return "it is disabled";
        if (element is Button button)
        {
            button.SendClicked();
            return null;
        }

        for (Element? e = element; e is not null; e = e.Parent)
        {
            if (e is VisualElement { IsEnabled: false })
                return "it is disabled";
            var tap = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap is not null)
            {
                tap.SendTapped((View)e);
                return null;
            }
            if (e.Parent is CollectionView list && list.SelectionMode != SelectionMode.None)
            {
                list.SelectedItem = e.BindingContext;
                return null;
            }
        }
        return "nothing to tap there";
    }

    // By x:Name first, then by the text it shows.
    static Element? Find(string key)
    {
        var all = Visible(DeviceHost.CurrentPage).ToList();
        return all.FirstOrDefault(e => e.StyleId == key)
               ?? all.FirstOrDefault(e => string.Equals(TextOf(e), key, StringComparison.Ordinal))
               ?? all.FirstOrDefault(e => TextOf(e)?.Contains(key, StringComparison.OrdinalIgnoreCase) == true);
    }

    static IEnumerable<Element> Visible(Element? root)
    {
        if (root is null || root is VisualElement { IsVisible: false })
            yield break;
        yield return root;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
            foreach (var e in Visible(child))
                yield return e;
    }

    static string? TextOf(Element e) => e switch
    {
        Label label => label.Text ?? (label.FormattedText is null ? null : string.Concat(label.FormattedText.Spans.Select(s => s.Text))),
        Button button => button.Text,
        _ => null,
    };

    public string LastScreen { get; private set; } = string.Empty;

    public string Screen(bool settle = false)
    {
        if (settle)
            _ui.Settle(600);

        var text = new StringBuilder();
        _ui.Send(_ =>
        {
            var page = DeviceHost.CurrentPage;
            text.AppendLine($"=== {page?.GetType().Name ?? "(nothing)"}{(string.IsNullOrEmpty(page?.Title) ? "" : $" \"{page.Title}\"")} ===");
            if (page is not null)
                Render(page, text, 1);
            foreach (var n in DeviceHost.Notifications)
                text.AppendLine($"[notification] {n}");
            lock (_events)
            {
                foreach (var e in _events)
                    text.AppendLine($"[device] {e}");
                _events.Clear();
            }
            if (DeviceHost.CurrentAlert is { } alert)
                text.AppendLine($"[alert] {alert.Title}: {alert.Message} [{string.Join("] [", alert.Buttons)}]");
            if (DeviceHost.CurrentPick is { } pick)
                text.AppendLine($"[file picker] {pick.Title} (file PATH | file cancel)");
        }, null);
        return LastScreen = text.ToString();
    }

    static void Render(Element element, StringBuilder text, int depth)
    {
        if (element is VisualElement { IsVisible: false })
            return;

        var line = Describe(element);
        if (line is not null)
        {
            var name = string.IsNullOrEmpty(element.StyleId) ? "" : element.StyleId + ": ";
            var tappable = element is not Button && element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " (tap)" : "";
            var disabled = element is VisualElement { IsEnabled: false } ? " (disabled)" : "";
            text.Append(' ', depth * 2).AppendLine(name + line + tappable + disabled);
        }

        if (element is CollectionView list && (list.ItemsSource?.Cast<object>().Any() ?? false))
        {
            var index = 0;
            foreach (var child in ((IVisualTreeElement)list).GetVisualChildren().OfType<Element>())
            {
                var parts = Visible(child).Select(Describe).Where(s => !string.IsNullOrWhiteSpace(s));
                var selected = child.BindingContext is not null && Equals(list.SelectedItem, child.BindingContext) ? "*" : " ";
                text.Append(' ', depth * 2 + 2).AppendLine($"{selected}#{index++} " + string.Join(" | ", parts));
            }
            return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Render(child, text, depth + 1);
    }

    static string? Describe(Element e) => e switch
    {
        Label label => TextOf(label),
        Button button => $"[{button.Text}]" + (button.TextColor is null ? "" : " " + button.TextColor.ToArgbHex()),
        Entry entry => $"[{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}] ({entry.Placeholder})",
        CheckBox box => box.IsChecked ? "[x]" : "[ ]",
        Picker picker => $"<{picker.SelectedItem ?? picker.Title}>",
        DatePicker date => $"<{date.Date:yyyy-MM-dd}>",
        ActivityIndicator busy => busy.IsRunning ? "(busy)" : null,
        Image image => image.Source switch
        {
            FileImageSource file => $"[image {file.File}]",
            UriImageSource uri => $"[image {uri.Uri}]",
            null => null,
            _ => "[image]",
        },
        CollectionView list => $"list ({list.ItemsSource?.Cast<object>().Count() ?? 0} items)",
        _ => null,
    };
}
