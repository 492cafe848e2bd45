// Stand-in for the UWP window and Xamarin.Forms' UWP renderers: a text screen. It writes the shown
// page and popups as text (labels, buttons, entries, pickers, switches, images, with their x:Name
// where one is set; tables' rows, charts' axes and points, a slide's marks) and does on the elements
// what a person would do with the mouse (tap, set, select, edit, drag). A name, text or image that
// repeats on a page is printed with "#n" from its second element on, and found so.

using System;
using System.Collections;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace HeadlessHost
{
    /// <summary>
    /// Renders the shown pages as text and carries out typed commands on their elements. Pages come
    /// from the popup stack and the application's main page. Render walks each page's logical
    /// children, skips invisible elements and writes one line per element worth showing. Names come
    /// from element fields found by reflection and from StyleId. Execute splits a typed line into
    /// words and runs a command. Find resolves an element by name, then text, placeholder or image,
    /// and the command raises the control's own events (SendClicked, SendTapped, SendCompleted,
    /// SendCellEdit, SendSelectionZoom) or sets its value property directly.
    /// </summary>
    public class Screen
    {
        private readonly Host host;

        public Screen(Host hostIn)
        {
            host = hostIn;
        }

        // ---- what is shown ----

        /// <summary>
        /// The shown pages, top first: the popups from the top down, then the main page.
        /// </summary>
        public List<Page> ShownPages()
        {
            List<Page> pages = new List<Page>();
            IReadOnlyList<Rg.Plugins.Popup.Pages.PopupPage> stack = PopupNavigation.Instance.PopupStack;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                pages.Add(stack[i]);
            }
            if (Application.Current?.MainPage != null)
            {
                pages.Add(Application.Current.MainPage);
            }
            return pages;
        }

        public string Render()
        {
            StringBuilder text = new StringBuilder();
            List<Page> pages = ShownPages();
            // The main page first, then each popup over it, the top one last.
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                Page page = pages[i];
                bool isPopup = i < pages.Count - 1 || !(page == Application.Current?.MainPage);
                text.AppendLine($"=== {(isPopup ? "popup" : "page")}: {page.GetType().Name}" +
                    (string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"") + " ===");
                RenderElement(text, page, Names(page), new Dictionary<string, int>(), 0);
            }
            return text.ToString();
        }

        private void RenderElement(StringBuilder text, Element element, Dictionary<Element, string> names, Dictionary<string, int> seen, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            string line = Describe(element, names, seen);
            if (line != null)
            {
                text.Append(' ', 2 * depth + 2).AppendLine(line);
                depth++;
                foreach (string detail in Details(element))
                {
                    text.Append(' ', 2 * depth + 2).AppendLine(detail);
                }
            }
            foreach (Element child in Children(element))
            {
                RenderElement(text, child, names, seen, depth);
            }
        }

        // What follows a name, text or image as printed: "#n" on the n-th (n > 1) element of the
        // page that shows it, in the order printed.
        private static string Suffix(Dictionary<string, int> seen, string kind, string key)
        {
            seen.TryGetValue(kind + "\n" + key, out int count);
            seen[kind + "\n" + key] = ++count;
            return count > 1 ? $"#{count}" : "";
        }

        private static IEnumerable<Element> Children(Element element)
        {
            return ((IElementController)element).LogicalChildren;
        }

        /// <summary>
        /// One line for an element worth showing, or null.
        /// </summary>
        private string Describe(Element element, Dictionary<Element, string> names, Dictionary<string, int> seen)
        {
            names.TryGetValue(element, out string name);
            string text = ShownText(element);
            string what;
            switch (element)
            {
                case Entry entry:
                    what = $"= \"{entry.Text}\"" + (string.IsNullOrEmpty(entry.Placeholder) ? "" : $" (placeholder \"{entry.Placeholder}\")") +
                        (entry.IsReadOnly ? " (read only)" : "");
                    break;
                case Editor editor:
                    what = $"= \"{editor.Text}\"" + (editor.IsReadOnly ? " (read only)" : "");
                    break;
                case Picker picker:
                    what = $"= \"{(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "")}\"" +
                        $" items: [{string.Join(" | ", picker.Items)}]";
                    break;
                case CheckBox checkBox:
                    what = checkBox.IsChecked ? "[x]" : "[ ]";
                    break;
                case Switch toggle:
                    what = toggle.IsToggled ? "on" : "off";
                    break;
                case RadioButton radio:
                    what = radio.IsChecked ? "(o)" : "( )";
                    break;
                case ProgressBar progress:
                    what = $"{progress.Progress:P0}";
                    break;
                case Button _:
                case Image _:
                case ImageButton _:
                    what = ImageName(element);
                    what = what == null ? null : what + Suffix(seen, "image", what);
                    break;
                case SfDataGrid grid:
                    what = $"rows: {Rows(grid.ItemsSource).Count}";
                    break;
                case Syncfusion.ListView.XForms.SfListView list:
                    what = $"rows: {Rows(list.ItemsSource).Count}";
                    break;
                case SfChart chart:
                    what = $"{AxisText("x", chart.PrimaryAxis)}, {AxisText("y", chart.SecondaryAxis)}";
                    break;
                case Shape shape:
                    what = name == null ? null : $"at ({Number(shape.TranslationX)}, {Number(shape.TranslationY)})";
                    break;
                default:
                    what = ShapesText(element, names);
                    break;
            }
            if (text == "")
            {
                text = null;
            }
            bool tappable = IsTappable(element);
            bool shown = text != null || what != null || name != null || tappable;
            if (!shown)
            {
                return null;
            }
            StringBuilder line = new StringBuilder(element.GetType().Name);
            if (name != null)
            {
                line.Append(" #").Append(name).Append(Suffix(seen, "name", name));
            }
            if (text != null)
            {
                line.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"').Append(Suffix(seen, "text", text));
            }
            if (what != null)
            {
                line.Append(' ').Append(what.Replace("\n", "\\n"));
            }
            if (tappable)
            {
                line.Append(" [tap]");
            }
            if (element is VisualElement visual && !visual.IsEnabled)
            {
                line.Append(" (disabled)");
            }
            return line.ToString();
        }

        /// <summary>
        /// The image an element shows, by its file's name (as a person taps it); "(image)" for an
        /// image not from a file; null for no image.
        /// </summary>
        public static string ImageName(Element element)
        {
            ImageSource source = element is Button button ? button.ImageSource
                : element is Image image ? image.Source : (element as ImageButton)?.Source;
            switch (source)
            {
                case FileImageSource file: return System.IO.Path.GetFileName(file.File);
                case null: return null;
                default: return "(image)";
            }
        }

        private static string Number(double value)
        {
            return double.IsNaN(value) ? "auto" : value.ToString("G6", CultureInfo.InvariantCulture);
        }

        // What a table's cell shows: a switch as on or off, a number to six significant digits.
        private static string CellText(object value)
        {
            switch (value)
            {
                case bool on: return on ? "on" : "off";
                case double number: return Number(number);
                default: return value?.ToString() ?? "";
            }
        }

        private static string AxisText(string which, ChartAxis axis)
        {
            NumericalAxis numbers = axis as NumericalAxis;
            return $"{which} \"{axis?.Title?.Text}\" {Number(numbers?.Minimum ?? double.NaN)}..{Number(numbers?.Maximum ?? double.NaN)}" +
                $" (interval {Number(numbers?.Interval ?? double.NaN)})";
        }

        private static List<object> Rows(object itemsSource)
        {
            return (itemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
        }

        /// <summary>
        /// The lines under an element that draws its own content: a table's columns (by number and
        /// header) and its rows, the selected ones marked; a chart's series, each with its count
        /// of points and, for those drawn over the first (the highlighted points), where they are.
        /// </summary>
        private static IEnumerable<string> Details(Element element)
        {
            if (element is SfDataGrid grid)
            {
                yield return "columns: " + string.Join(" | ", grid.Columns.Select((c, i) => $"{i} \"{c.HeaderText}\""));
                List<object> rows = Rows(grid.ItemsSource);
                for (int r = 0; r < rows.Count; r++)
                {
                    yield return $"row {r}{(grid.SelectedItems?.Contains(rows[r]) == true ? " (selected)" : "")}: " +
                        string.Join(" | ", grid.Columns.Select(c => CellText(grid.GetCellValue(rows[r], c))));
                }
            }
            else if (element is SfChart chart)
            {
                List<FastScatterSeries> series = chart.Series.OfType<FastScatterSeries>().ToList();
                for (int i = 0; i < series.Count; i++)
                {
                    var points = series[i].GetPoints();
                    yield return $"series {i + 1}: {points.Count} points" +
                        (i == 0 || points.Count == 0 ? "" : " at " + string.Join(" ", points.Select(p => $"({Number(p.X)}, {Number(p.Y)})")));
                }
            }
        }

        // A layout of shapes (the slide view): how many of each kind it holds, the named ones aside.
        private static string ShapesText(Element element, Dictionary<Element, string> names)
        {
            if (!(element is Layout<View> layout))
            {
                return null;
            }
            List<string> counts = layout.Children.OfType<Shape>().Where(shape => !names.ContainsKey(shape))
                .GroupBy(shape => shape.GetType().Name).Select(kind => $"{kind.Count()} {kind.Key}").ToList();
            return counts.Count == 0 ? null : "shapes: " + string.Join(", ", counts);
        }

        /// <summary>
        /// The text an element shows: label, button, title, placeholder.
        /// </summary>
        public static string ShownText(Element element)
        {
            switch (element)
            {
                case Label label:
                    if (label.FormattedText != null)
                    {
                        return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
                    }
                    return label.Text;
                case Button button:
                    return button.Text;
                case Picker picker:
                    return picker.Title;
                case RadioButton radio:
                    return radio.Content?.ToString();
                case Page page:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The x:Name of each element. XAML pages keep named elements in generated fields of their
        /// class; code-built pages set StyleId or keep them in fields of their own, read last.
        /// </summary>
        public static Dictionary<Element, string> Names(Element root)
        {
            Dictionary<Element, string> names = new Dictionary<Element, string>();
            List<Element> elements = new List<Element>();
            Collect(root, elements);
            foreach (Element element in elements)
            {
                AddFieldNames(element, names, true);
            }
            foreach (Element element in elements)
            {
                if (!string.IsNullOrEmpty(element.StyleId) && !names.ContainsKey(element))
                {
                    names[element] = element.StyleId;
                }
            }
            foreach (Element element in elements)
            {
                AddFieldNames(element, names, false);
            }
            return names;
        }

        private static void Collect(Element element, List<Element> elements)
        {
            elements.Add(element);
            foreach (Element child in Children(element))
            {
                Collect(child, elements);
            }
        }

        private static readonly Assembly FormsAssembly = typeof(Element).Assembly;

        private static void AddFieldNames(Element element, Dictionary<Element, string> names, bool generated)
        {
            for (Type type = element.GetType(); type != null && type.Assembly != FormsAssembly; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && !field.Name.Contains("<")
                        && field.IsDefined(typeof(GeneratedCodeAttribute)) == generated
                        && field.GetValue(element) is Element named && named != element && !names.ContainsKey(named))
                    {
                        names[named] = field.Name;
                    }
                }
            }
        }

        // ---- finding ----

        private static IEnumerable<Element> Walk(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                yield break;
            }
            yield return element;
            foreach (Element child in Children(element))
            {
                foreach (Element descendant in Walk(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// The shown element with this x:Name, else with this text (exact, then ignoring case),
        /// placeholder or image name; "name#n" is the n-th on its page. Popups are searched first
        /// (top one first), then the main page.
        /// </summary>
        public Element Find(string nameOrText)
        {
            int hash = nameOrText.LastIndexOf('#');
            return Find(nameOrText, 1)
                ?? (hash > 0 && int.TryParse(nameOrText.Substring(hash + 1), out int n) && n >= 1 ? Find(nameOrText.Substring(0, hash), n) : null);
        }

        private Element Find(string key, int n)
        {
            // Main-page elements are searched after the popups but stay findable and tappable
            // while a popup is shown, unlike the real window, where a PopupPage lies over the main
            // page.
            foreach (Page page in ShownPages())
            {
                Dictionary<Element, string> names = Names(page);
                List<Element> elements = Walk(page).ToList();
                Element Nth(Func<Element, bool> match) => elements.Where(match).Skip(n - 1).FirstOrDefault();
                Element found = Nth(e => names.TryGetValue(e, out string name) && name == key)
                    ?? Nth(e => ShownText(e) == key)
                    ?? Nth(e => string.Equals(ShownText(e), key, StringComparison.OrdinalIgnoreCase))
                    ?? Nth(e => e is InputView input && input.Placeholder == key)
                    ?? Nth(e => ImageName(e) == key);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static bool IsTappable(Element element)
        {
            return element is Button || element is ImageButton
                || (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
        }

        private static bool IsSettable(Element element)
        {
            return element is Entry || element is Editor || element is Picker || element is CheckBox || element is Switch;
        }

        // ---- what a person does ----

        /// <summary>
        /// Runs one typed line on the main thread; returns what to print.
        /// </summary>
        public string Execute(string line)
        {
            List<string> words = Split(line);
            if (words.Count == 0)
            {
                return null;
            }
            string command = words[0].ToLowerInvariant();
            List<string> rest = words.Skip(1).ToList();
            switch (command)
            {
                case "show":
                    host.ShowScreen();
                    return null;
                case "tap":
                    return Tap(string.Join(" ", rest));
                case "set":
                    return Set(rest);
                case "select":
                    return Select(rest);
                case "edit":
                    return Edit(rest);
                case "drag":
                    return Drag(rest);
                case "quit":
                    host.Quit();
                    return null;
                default:
                    return "commands: show | tap <name, text or image> | set <name or title> <value> | select <grid name> <row> | " +
                        "edit <grid name> <row> <column header or number> <value> | " +
                        "drag <chart or a name around it> <x1> <y1> <x2> <y2> | quit";
            }
        }

        // Words split at spaces; double quotes keep spaces in a word.
        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    word = word ?? new StringBuilder();
                }
                else if (c == ' ' && !quoted)
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                        word = null;
                    }
                }
                else
                {
                    (word = word ?? new StringBuilder()).Append(c);
                }
            }
            if (word != null)
            {
                words.Add(word.ToString());
            }
            return words;
        }

        private static bool IsEnabled(Element element)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement visual && !visual.IsEnabled)
                {
                    return false;
                }
            }
            return true;
        }

        public string Tap(string target)
        {
            Element element = Find(target);
            if (element == null)
            {
                return $"not found: {target}";
            }
            if (!IsEnabled(element))
            {
                return $"disabled: {target}";
            }
            switch (element)
            {
                case Button button:
                    // As on UWP, the button takes the press itself: a tap recognizer on it gets nothing.
                    button.SendClicked();
                    return null;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return null;
                case CheckBox checkBox:
                    checkBox.IsChecked = !checkBox.IsChecked;
                    return null;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case RadioButton radio:
                    radio.IsChecked = true;
                    return null;
            }
            // A tap lands on the element or on the nearest one around it that takes taps.
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is View view)
                {
                    TapGestureRecognizer tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    if (tap != null)
                    {
                        tap.SendTapped(view);
                        return null;
                    }
                }
            }
            return $"nothing to tap at: {target}";
        }

        public string Set(List<string> words)
        {
            // The longest leading words that name an element; the rest is the value.
            for (int count = words.Count - 1; count >= 1; count--)
            {
                string target = string.Join(" ", words.Take(count));
                string value = string.Join(" ", words.Skip(count));
                Element element = Find(target);
                if (element == null)
                {
                    continue;
                }
                Element settable = Settable(element);
                if (settable == null)
                {
                    return $"nothing to set at: {target}";
                }
                if (!IsEnabled(settable))
                {
                    return $"disabled: {target}";
                }
                return SetValue(settable, value);
            }
            return $"not found: {string.Join(" ", words)}";
        }

        // The element itself, or the first input beside it (a title label and its entry).
        private static Element Settable(Element element)
        {
            for (Element e = element; e != null && !(e is Page); e = e.Parent)
            {
                Element found = Walk(e).FirstOrDefault(IsSettable);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static string SetValue(Element element, string value)
        {
            switch (element)
            {
                case Entry entry:
                    if (entry.IsReadOnly) return "read only";
                    entry.Text = value;
                    // Here the whole text is set at once and Completed is raised straight after
                    // it, unlike Xamarin.Forms, which changes the text keystroke by keystroke and
                    // raises Completed only when the user presses Enter.
                    entry.SendCompleted();
                    return null;
                case Editor editor:
                    if (editor.IsReadOnly) return "read only";
                    editor.Text = value;
                    return null;
                case Picker picker:
                    int index = picker.Items.IndexOf(value);
                    if (index < 0)
                    {
                        index = picker.Items.ToList().FindIndex(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
                    }
                    if (index < 0 && !(int.TryParse(value, out index) && index >= 0 && index < picker.Items.Count))
                    {
                        return $"no item {value} in [{string.Join(" | ", picker.Items)}]";
                    }
                    picker.SelectedIndex = index;
                    return null;
                case CheckBox checkBox:
                    checkBox.IsChecked = IsOn(value);
                    return null;
                case Switch toggle:
                    toggle.IsToggled = IsOn(value);
                    return null;
            }
            return "nothing to set";
        }

        private static bool IsOn(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "yes": case "y": case "1": case "x": return true;
                default: return false;
            }
        }

        public string Select(List<string> words)
        {
            if (words.Count != 2 || !int.TryParse(words[1], out int row))
            {
                return "select <grid name> <row index>";
            }
            string missing = FindRow(words[0], row, out SfDataGrid grid, out object item);
            if (missing == null)
            {
                grid.SelectedItem = item;
            }
            return missing;
        }

        // The named grid and its row by number; what to print when either is not there.
        private string FindRow(string gridName, int index, out SfDataGrid grid, out object row)
        {
            grid = Find(gridName) as SfDataGrid;
            row = null;
            if (grid == null)
            {
                return $"no grid: {gridName}";
            }
            List<object> rows = Rows(grid.ItemsSource);
            if (index < 0 || index >= rows.Count)
            {
                return $"no row {index} (rows: {rows.Count})";
            }
            row = rows[index];
            return null;
        }

        /// <summary>
        /// Types a value into a table's cell, as a person does in the grid: a switch takes on or
        /// off, other cells the text. The column is given by its header or its number.
        /// </summary>
        public string Edit(List<string> words)
        {
            if (words.Count < 4 || !int.TryParse(words[1], out int row))
            {
                return "edit <grid name> <row> <column header or number> <value>";
            }
            string missing = FindRow(words[0], row, out SfDataGrid grid, out object item);
            if (missing != null)
            {
                return missing;
            }
            GridColumn column = grid.Columns.FirstOrDefault(c => c.HeaderText == words[2])
                ?? (int.TryParse(words[2], out int number) && number >= 0 && number < grid.Columns.Count ? grid.Columns[number] : null);
            if (column == null)
            {
                return $"no column {words[2]}";
            }
            string text = string.Join(" ", words.Skip(3));
            object value = grid.GetCellValue(item, column) is bool ? (object)IsOn(text) : text;
            return grid.SendCellEdit(item, column, value) ? null : $"read only: {words[2]}";
        }

        public string Drag(List<string> words)
        {
            double[] values = new double[4];
            if (words.Count != 5 || !words.Skip(1).Select((w, i) => double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])).All(ok => ok))
            {
                return "drag <chart or a name around it> <x1> <y1> <x2> <y2>";
            }
            // The named element, or the first chart inside it (WelviTix's charts have no x:Name).
            Element named = Find(words[0]);
            SfChart chart = named == null ? null : Walk(named).OfType<SfChart>().FirstOrDefault();
            if (chart == null)
            {
                return $"no chart: {words[0]}";
            }
            // The chart's own Rect, from the dragged corners.
            chart.SendSelectionZoom(new Syncfusion.SfChart.XForms.Rect
            {
                Left = Math.Min(values[0], values[2]),
                Right = Math.Max(values[0], values[2]),
                Top = Math.Min(values[1], values[3]),
                Bottom = Math.Max(values[1], values[3])
            });
            return null;
        }
    }
}
