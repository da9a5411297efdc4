// Stand-in for the phone's screen and touch, and the start of the app here: it creates App on the
// console platform and carries out typed commands, one a line, on the UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace AlveNex.Host
{
    public static class Program
    {
        private const string Usage = "commands: show | type N TEXT | enter N | tap N | pick N I | scan CODE | back | quit";

        public static void Main()
        {
            var app = ConsolePlatform.Start(() => new App());
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Device.InvokeOnMainThreadAsync(() => Run(app, line.Trim())).Wait();
            }
        }

        private static void Run(Application app, string line)
        {
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var page = ((NavigationPage)app.MainPage).CurrentPage;
            var controls = Controls(page);
            var control = words.Length > 1 && int.TryParse(words[1], out var number) && number >= 1 && number <= controls.Count
                ? controls[number - 1]
                : null;
            var text = words.Length > 2 ? words[2] : "";
            if (control is VisualElement element && (Hidden(element) || !element.IsEnabled))
            {
                Console.WriteLine($"{words[1]} is hidden or disabled");
                return;
            }
            switch (words.FirstOrDefault())
            {
                case "show":
                    Console.WriteLine(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title);
                    for (int i = 0; i < controls.Count; i++)
                    {
                        Console.WriteLine($"{i + 1,3} {Describe(controls[i])}");
                    }
                    break;
                case "type" when control is InputView input:
                    // The whole text is set in one step, so TextChanged fires once, where typing
                    // on a phone changes the text, and raises TextChanged, as each key is pressed.
                    input.Text = text;
                    break;
                case "enter" when control is Entry entry:
                    entry.SendCompleted();
                    break;
                case "tap" when control is Button button:
                    // Only Clicked and the button's command are raised here; a touch on a phone
                    // also sends Pressed and Released first.
                    button.SendClicked();
                    break;
                case "tap" when control is Image image:
                    foreach (var tap in image.GestureRecognizers.OfType<TapGestureRecognizer>())
                    {
                        // Every tap recognizer fires on one tap, whatever its
                        // NumberOfTapsRequired, while on a phone a recognizer that needs two taps
                        // fires only on a double tap.
                        tap.SendTapped(image);
                    }
                    break;
                case "tap" when control is ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    break;
                case "pick" when control is Picker picker && int.TryParse(text, out var index):
                    picker.SelectedIndex = index;
                    break;
                case "scan" when page is ZXingScannerPage scanner && words.Length > 1:
                    scanner.ReadCode(words[1]);
                    break;
                case "back":
                    app.MainPage.SendBackButtonPressed();
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>
        /// The page's toolbar items, then its labels, entries, editors, buttons, pickers, images and
        /// running activity indicators, in the order they stand.
        /// </summary>
        private static List<object> Controls(Page page)
        {
            return page.ToolbarItems.Cast<object>()
                .Concat(Descendants(page).Where(e => e is Label || e is InputView || e is Button || e is Picker || e is Image
                    || e is ActivityIndicator indicator && indicator.IsRunning))
                .ToList();
        }

        /// <summary>
        /// The element's descendants in the order they stand, each one before its own children.
        /// </summary>
        public static IEnumerable<Element> Descendants(Element element)
        {
            return ((IElementController)element).LogicalChildren.SelectMany(child => Descendants(child).Prepend(child));
        }

        private static bool Hidden(Element element)
        {
            return element is VisualElement visual && !visual.IsVisible || element.Parent != null && Hidden(element.Parent);
        }

        private static string Describe(object control)
        {
            var marks = control is VisualElement element
                ? (Hidden(element) ? " (hidden)" : "") + (element.IsEnabled ? "" : " (disabled)")
                : "";
            switch (control)
            {
                case ToolbarItem item:
                    return "toolbar: " + item.Text;
                case Label label:
                    return "label: " + label.Text + marks;
                case Entry entry:
                    var shown = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    return $"entry ({entry.Placeholder}): {shown}{marks}";
                case Editor editor:
                    return $"editor ({editor.Placeholder}): {editor.Text}{marks}";
                case Button button:
                    return "button: " + button.Text + marks;
                case Picker picker:
                    var items = string.Join(" | ", picker.Items.Select((item, i) => $"{i} {item}"));
                    var selected = picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "none";
                    return $"picker ({picker.Title}): {items}; selected: {selected}{marks}";
                case Image image:
                    var source = image.Source is FileImageSource file ? file.File
                        : image.Source is UriImageSource uri ? uri.Uri.ToString()
                        : image.Source is StreamImageSource ? "photo" : "none";
                    var tappable = image.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? ", tappable" : "";
                    return $"image: {source}{tappable}{marks}";
                default:
                    return "activity indicator: running";
            }
        }
    }
}
