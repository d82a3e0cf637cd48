namespace PascalScript.Printing
{
	public partial class Printer
	{
		/// <summary>
		/// Writes a class type of the type section, e.g. "TSTRINGLIST = class;".
		/// </summary>
		public void WriteType(PSType type)
		{
			WriteTypeName(type);
			Output.Write(" = class;");
		}
	}
}
