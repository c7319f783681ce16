// Stand-in for the AvalonEdit text editor, which NuGet does not serve here. It holds only what WorldForge's editor calls:
// a plain WPF TextBox with a line-number gutter, caret, selection, scrolling to a line and the line of an offset.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        readonly TextBox box = new() { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap, BorderThickness = new Thickness(0), FontFamily = new FontFamily("Consolas") };
        readonly TextBlock gutter = new() { Foreground = Brushes.Gray, Margin = new Thickness(4, 1, 8, 0), TextAlignment = TextAlignment.Right, FontFamily = new FontFamily("Consolas") };

        public TextEditor()
        {
            Document = new TextDocument(() => box.Text);
            gutter.FontSize = box.FontSize;
            box.TextChanged += (_, _) => gutter.Text = string.Join("\n", Enumerable.Range(1, box.Text.Count(c => c == '\n') + 1));
            var lines = new DockPanel();
            DockPanel.SetDock(gutter, Dock.Left);
            lines.Children.Add(gutter);
            lines.Children.Add(box);
            Content = new ScrollViewer { Content = lines, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        public TextDocument Document { get; }
        public bool ShowLineNumbers { get => gutter.Visibility == Visibility.Visible; set => gutter.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        public string Text { get => box.Text; set => box.Text = value; }
        public bool IsReadOnly { get => box.IsReadOnly; set => box.IsReadOnly = value; }
        public int CaretOffset { get => box.SelectionStart + box.SelectionLength; set => box.CaretIndex = value; }

        public void Select(int start, int length)
        {
            box.Focus();
            box.Select(start, length);
        }

        public void ScrollToLine(int line)
        {
            var index = box.GetCharacterIndexFromLineIndex(Math.Clamp(line - 1, 0, Math.Max(0, box.LineCount - 1)));
            if (index >= 0) box.BringIntoView(box.GetRectFromCharacterIndex(index));
        }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public sealed class TextDocument(Func<string> text)
    {
        public DocumentLine GetLineByOffset(int offset)
        {
            var current = text();
            // In this stub, offsets outside the text are clamped and only '\n' counts as a line
            // break. AvalonEdit's GetLineByOffset throws for an out-of-range offset and also
            // treats \r and \r\n as line breaks.
            return new DocumentLine(current.AsSpan(0, Math.Clamp(offset, 0, current.Length)).Count('\n') + 1);
        }
    }

    public sealed class DocumentLine(int lineNumber)
    {
        public int LineNumber { get; } = lineNumber;
    }
}
