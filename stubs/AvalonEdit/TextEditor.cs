// Plain WPF stand-in for the AvalonEdit text editor, which no package registry serves here: a
// read-only text box that shows its document's text. Folding is kept as data only.
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit
{
	public class TextDocument
	{
		public TextDocument(string text)
		{
			Text = text;
		}

		public string Text { get; }
	}

	public class TextArea : TextBox
	{
		public TextArea()
		{
			IsReadOnly = true;
			FontFamily = new FontFamily("Consolas, Courier New");
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		}
	}

	public class TextEditor : ContentControl
	{
		TextDocument document;

		public TextEditor()
		{
			Content = TextArea = new TextArea();
		}

		public TextArea TextArea { get; }

		public TextDocument Document
		{
			get => document;
			set
			{
				document = value;
				TextArea.Text = value?.Text;
			}
		}
	}
}

namespace ICSharpCode.AvalonEdit.Folding
{
	public class NewFolding
	{
		public NewFolding(int startOffset, int endOffset)
		{
			StartOffset = startOffset;
			EndOffset = endOffset;
		}

		public int StartOffset { get; }
		public int EndOffset { get; }
		public string Name { get; set; }
		public bool DefaultClosed { get; set; }
	}

	/// <summary>
	/// Holds the foldings of a text area; the plain text box shows the text unfolded.
	/// </summary>
	public class FoldingManager
	{
		public List<NewFolding> Foldings { get; } = new List<NewFolding>();

		public static FoldingManager Install(TextArea textArea)
		{
			return new FoldingManager();
		}

		public static void Uninstall(FoldingManager manager)
		{
			manager.Foldings.Clear();
		}

		public void UpdateFoldings(IEnumerable<NewFolding> foldings, int firstErrorOffset)
		{
			Foldings.Clear();
			Foldings.AddRange(foldings);
		}
	}
}
