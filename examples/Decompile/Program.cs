// Decompiles every routine of a compiled script and writes the whole program to a .pas file.
// Usage: Decompile <script.bin> [output.pas]
using System;
using System.IO;
using PascalScript;
using PascalScript.Decompiler;
using PascalScript.Printing;

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Decompile <script.bin> [output.pas]");
    return 1;
}

var outputPath = args.Length > 1 ? args[1] : Path.ChangeExtension(args[0], ".pas");
using var stream = File.OpenRead(args[0]);
var script = Script.ReadScript(stream);
using (var decompiler = new Decompiler(script, stream))
using (var output = new StreamTextOutput(outputPath))
{
    new Printer(output, script).WriteProgram((method, o) =>
    {
        decompiler.Decompile(method);
        if (method.DecompiledStatus == DecompileStatus.Failed)
        {
            o.Write($"// Failed to decompile '{method.Name}'.");
            o.WriteLine();
        }
        return method.DecompiledStatus == DecompileStatus.Decompiled;
    });
}
Console.WriteLine($"Written {outputPath}");
return 0;
