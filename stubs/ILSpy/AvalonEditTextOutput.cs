// Stand-in for ILSpy's text output to its editor, which no package registry serves here: collects the
// written text with its indentation and turns fold marks into foldings of that text.
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory;

namespace ICSharpCode.ILSpy.TextView
{
	public class AvalonEditTextOutput : ISmartTextOutput
	{
		readonly StringBuilder text = new StringBuilder();
		readonly Stack<(int Start, string Name, bool Closed)> openFoldings = new Stack<(int, string, bool)>();
		bool needsIndent;
		int indent;

		public List<NewFolding> Foldings { get; } = new List<NewFolding>();

		public TextLocation Location { get; }

		public TextDocument GetDocument()
		{
			return new TextDocument(text.ToString());
		}

		public void Indent()
		{
			indent++;
		}

		public void Unindent()
		{
			indent--;
		}

		void WriteIndent()
		{
			if (needsIndent)
			{
				needsIndent = false;
				text.Append('\t', indent);
			}
		}

		public void Write(char ch)
		{
			WriteIndent();
			text.Append(ch);
		}

		public void Write(string value)
		{
			WriteIndent();
			text.Append(value);
		}

		public void WriteLine()
		{
			text.AppendLine();
			needsIndent = true;
		}

		public void WriteDefinition(string value, object definition, bool isLocal = true)
		{
			Write(value);
		}

		public void WriteReference(string value, object reference, bool isLocal = false)
		{
			Write(value);
		}

		public void AddDebugSymbols(MethodDebugSymbols methodDebugSymbols)
		{
		}

		/// <summary>
		/// A folding starts where the next text goes and ends at the matching MarkFoldEnd.
		/// </summary>
		public void MarkFoldStart(string collapsedText = "...", bool defaultCollapsed = false)
		{
			openFoldings.Push((text.Length, collapsedText, defaultCollapsed));
		}

		public void MarkFoldEnd()
		{
			var start = openFoldings.Pop();
			Foldings.Add(new NewFolding(start.Start, text.Length) { Name = start.Name, DefaultClosed = start.Closed });
		}

		/// <summary>
		/// The text box shows plain text only, so UI elements are left out.
		/// </summary>
		public void AddUIElement(Func<UIElement> element)
		{
		}
	}
}
