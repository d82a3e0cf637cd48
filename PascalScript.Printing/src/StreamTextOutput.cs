/*
 * Writes ITextOutput text into a file through a StreamWriter, adding one tab per indent level at
 * the start of each line; fold markers and debug symbols are ignored. Indentation is applied
 * lazily: WriteLine sets a flag, and the next Write emits the tabs, so Indent or Unindent called
 * between lines affects the next line. Dispose must be called to flush and close the file.
 */
using System;
using System.Text;
using ICSharpCode.NRefactory;
using ICSharpCode.Decompiler;
using System.IO;

namespace PascalScript.Printing
{
	/// <summary>
	/// ICSharpCode.Decompiler.ITextOutput implementation that outputs into file.
	/// </summary>
	public class StreamTextOutput : ITextOutput, IDisposable
	{

		/// <summary>
		/// Set by WriteLine and cleared once the next write has emitted the tabs.
		/// </summary>
		bool needsIndent;
		int indent;

		private StreamWriter writer;

		public System.Text.Encoding DefaultEncoding = System.Text.Encoding.UTF8;
		public int DefaultBufferSize = 4096;

		public StreamTextOutput(string path)
		{
			writer = new StreamWriter(path);
		}

		public TextLocation Location { get; }

		public void AddDebugSymbols(MethodDebugSymbols methodDebugSymbols)
		{
		}

		public void Indent()
		{
			indent++;
		}

		public void MarkFoldEnd()
		{
			//nothing
		}

		public void MarkFoldStart(string collapsedText = "...", bool defaultCollapsed = false)
		{
			//nothing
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
				for (int i = 0; i < indent; i++)
				{
					writer.Write('\t');
				}
			}
		}

		public void Write(char ch)
		{
			WriteIndent();
			writer.Write(ch);
		}

		public void Write(string text)
		{
			WriteIndent();
			writer.Write(text);
		}

		public void WriteLine()
		{
			// Lines always end with CR LF, whatever the platform.
			writer.Write("\r\n");
			needsIndent = true;
		}


		public void WriteDefinition(string text, object definition, bool isLocal = true)
		{
			Write(text);
		}

		public void WriteReference(string text, object reference, bool isLocal = false)
		{
			Write(text);
		}

		public void Dispose()
		{
			writer.Dispose();
		}
	}
}
