using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

[ComVisible(false)]
public sealed class TextConverter
{
    public TextConverter() { }

    /// <summary>
    /// Converts a file to a Unicode text file using iFilters
    /// </summary>
    /// <param name="sourcePath">Source Path of the file to convert to text</param>
    /// <param name="destPath">Destination path to write the text contents of the source file</param>
    public static void ConvertFile(String sourcePath, String destPath)
    {
        if (!File.Exists(sourcePath))
        {
            throw new Exception(String.Format("File Path \"{0}\" Doesn't Exist!", sourcePath));
        }

        if (String.IsNullOrEmpty(destPath))
        {
            throw new Exception("Dest Path is null or empty!");
        }

        // All text is read into memory before the destination is opened, so a failing filter
        // leaves the destination untouched.
        TextReader tr = new FilterTextReader(sourcePath);
        String source = String.Empty;
        using (tr)
        {
            source = tr.ReadToEnd();
        }

        // Overwrites any existing file and writes UTF-16 little-endian text with a byte order
        // mark.
        StreamWriter sw = new StreamWriter(destPath, false, System.Text.Encoding.Unicode);
        using (sw)
        {
            sw.Write(source);
        }
    }

}
