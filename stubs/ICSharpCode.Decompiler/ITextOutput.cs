// Stand-in for the text output interface of an older ICSharpCode.Decompiler (and the TextLocation of
// ICSharpCode.NRefactory); the versions that NuGet serves have another interface. Only the members
// that the printer and its outputs use.
using ICSharpCode.NRefactory;

namespace ICSharpCode.NRefactory
{
	public struct TextLocation
	{
	}
}

namespace ICSharpCode.Decompiler
{
	public class MethodDebugSymbols
	{
	}

	public interface ITextOutput
	{
		TextLocation Location { get; }

		void Indent();
		void Unindent();
		void Write(char ch);
		void Write(string text);
		void WriteLine();
		void WriteDefinition(string text, object definition, bool isLocal = true);
		void WriteReference(string text, object reference, bool isLocal = false);
		void AddDebugSymbols(MethodDebugSymbols methodDebugSymbols);
		void MarkFoldStart(string collapsedText = "...", bool defaultCollapsed = false);
		void MarkFoldEnd();
	}

	public static class TextOutputExtensions
	{
		public static void WriteLine(this ITextOutput output, string text)
		{
			output.Write(text);
			output.WriteLine();
		}
	}
}
