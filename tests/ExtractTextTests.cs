/*
 * Runs ExtractText.exe and ExtractTexttest.exe as child processes inside a fresh temp working
 * directory, and also calls TextConverter and FilterTextReader in-process. The constructor creates
 * that directory with notes.txt and data.xyz, and Dispose removes it. Run reads all of a child's
 * stdout and returns its exit code. The tests compare that output, and the UTF-16 files the child
 * writes, against the text the constructor built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using SolroNor.IFilter;
using Xunit;

/// <summary>
/// Runs ExtractText.exe as a user does, and its classes as a .NET caller does, with the text filter the build registers
/// </summary>
public class ExtractTextTests : IDisposable
{
    static readonly String BuildDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The registry directory sits beside the build directory. Run passes it to each child unless a
    /// test supplies its own registry.
    /// </summary>
    static readonly String Registry = Path.GetFullPath(Path.Combine(BuildDir, "..", "registry"));
    readonly String workDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly String notes;

    static ExtractTextTests()
    {
        // Set in the static constructor so it is in place before any in-process TextConverter or
        // FilterTextReader call that needs the same registry as the child processes.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
    }

    public ExtractTextTests()
    {
        Directory.CreateDirectory(workDir);
        StringBuilder text = new StringBuilder();
        for (int i = 0; i < 300; i++)
        {
            text.Append(i == 150 ? "\n" : "Line " + i + ": café déjà vu, naïve Ünïcödé " + i * i + "\n");
        }
        notes = text.ToString();
        File.WriteAllText(Path.Combine(workDir, "notes.txt"), notes);
        File.WriteAllText(Path.Combine(workDir, "data.xyz"), "no filter");
    }

    public void Dispose()
    {
        Directory.Delete(workDir, true);
    }

    /// <param name="file">A file in build/, or an absolute path</param>
    int Run(String file, String registry, out String output, String args)
    {
        // Path.Combine returns the second path unchanged when it is absolute, which is how
        // "/bin/sh" is run from outside build/.
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(BuildDir, file), args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.WorkingDirectory = workDir;
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        using (Process p = Process.Start(psi))
        {
            // Stdout is read to the end before WaitForExit, because a child that fills the pipe
            // buffer would block while the test waited on it.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    String ReadUnicode(String name)
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(workDir, name));
        // Output must begin with the UTF-16 little-endian byte order mark FF FE. Only the bytes
        // after it are decoded.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, new[] { bytes[0], bytes[1] });
        return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
    }

    [Fact]
    public void Extract_WritesTheTextAsUnicode()
    {
        String output;
        Assert.Equal(0, Run("ExtractText.exe", Registry, out output, "input=notes.txt output=notes.out"));
        Assert.Contains("Transformation Completed!", output);
        Assert.Equal(notes, ReadUnicode("notes.out"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("--help")]
    [InlineData("-h")]
    [InlineData("/?")]
    public void Usage_PrintsHeaderAndUsage(String args)
    {
        String output;
        Assert.Equal(0, Run("ExtractText.exe", Registry, out output, args));
        // The expected version comes from the assembly that holds TextConverter, so the header
        // must match the built assembly.
        Assert.StartsWith("ExtractText, Version " + typeof(TextConverter).Assembly.GetName().Version + "\n\nUSAGE:", output);
    }

    [Theory]
    [InlineData("output=notes.out", "input argument not found")]
    [InlineData("input=missing.txt output=notes.out", "File does not exist: [missing.txt]")]
    [InlineData("input=notes.txt", "output argument not found")]
    [InlineData("input=data.xyz output=data.out", "IFILTER doesn't exist for file type of '")]
    public void CheckedMistakes_PrintTheMessageAndExit1(String args, String message)
    {
        String output;
        Assert.Equal(1, Run("ExtractText.exe", Registry, out output, args));
        Assert.Contains(message, output);
    }

    [Fact]
    public void UnloadableFilter_RelaunchesTheTestExe()
    {
        String registry = Path.Combine(workDir, "registry");
        String output;
        // The per-test registry gets an entry for .bad whose library path does not exist, so no
        // filter for it can load.
        Run("/bin/sh", registry, out output, "\"" + Path.Combine(BuildDir, "..", "stubs", "register.sh") + "\" .bad {11111111-2222-3333-4444-555555555555} /missing/lib.so");
        File.WriteAllText(Path.Combine(workDir, "doc.bad"), "text");
        Assert.NotEqual(0, Run("ExtractText.exe", registry, out output, "input=doc.bad output=doc.out"));
        // Splitting on the message yields one more piece than it has occurrences, so subtracting 1
        // counts them. Exactly two printings are required.
        Assert.Equal(2, output.Split(new[] { "Actual assembly not loaded as expected... " }, StringSplitOptions.None).Length - 1);
    }

    [Fact]
    public void TestExe_ExtractsOnlyWhenRelaunched()
    {
        String output;
        // Without the leading _10001_LAS argument the test exe prints its own usage line and exits
        // with 1. With it, the same input and output arguments extract the file.
        Assert.Equal(1, Run("ExtractTexttest.exe", Registry, out output, "input=notes.txt output=notes.out"));
        Assert.Equal("Usage: mbtest <width> <height>\n", output);
        Assert.Equal(0, Run("ExtractTexttest.exe", Registry, out output, "_10001_LAS input=notes.txt output=notes.out"));
        Assert.Equal(notes, ReadUnicode("notes.out"));
    }

    [Fact]
    public void ConvertFile_WritesEachFilesOwnText()
    {
        File.WriteAllText(Path.Combine(workDir, "other.txt"), "another file\nits own text");
        TextConverter.ConvertFile(Path.Combine(workDir, "notes.txt"), Path.Combine(workDir, "notes.out"));
        TextConverter.ConvertFile(Path.Combine(workDir, "other.txt"), Path.Combine(workDir, "other.out"));
        Assert.Equal(notes, ReadUnicode("notes.out"));
        Assert.Equal("another file\nits own text", ReadUnicode("other.out"));
    }

    [Fact]
    public void FilterTextReader_ReadInSmallPieces_CarriesTheRestOver()
    {
        StringBuilder text = new StringBuilder();
        // A 7-character buffer is shorter than any non-empty line, so most Read calls stop partway
        // through the filter's text and must carry the rest into the next call.
        char[] piece = new char[7];
        using (FilterTextReader reader = new FilterTextReader(Path.Combine(workDir, "notes.txt")))
        {
            int count;
            while ((count = reader.Read(piece, 0, piece.Length)) > 0)
            {
                text.Append(piece, 0, count);
            }
        }
        Assert.Equal(notes, text.ToString());
    }

    /// <summary>
    /// A filter with one text chunk, whose GetText fails with E_FAIL
    /// </summary>
    class FailingFilter : IFilter
    {
        /// <summary>
        /// The first GetChunk call returns 0 with a text chunk, and every later call returns
        /// FILTER_E_END_OF_CHUNKS.
        /// </summary>
        bool chunkGiven = false;

        public IFilterReturnCodes Init(UInt32 grfFlags, UInt32 cAttributes, IntPtr aAttributes, out UInt32 pFlags)
        {
            pFlags = 0;
            return 0;
        }

        public IFilterReturnCodes GetChunk(out STAT_CHUNK pStat)
        {
            pStat = new STAT_CHUNK();
            pStat.flags = CHUNKSTATE.CHUNK_TEXT;
            bool given = chunkGiven;
            chunkGiven = true;
            return given ? IFilterReturnCodes.FILTER_E_END_OF_CHUNKS : 0;
        }

        public IFilterReturnCodes GetText(ref UInt32 pcwcBuffer, IntPtr awcBuffer)
        {
            // 0x80004005 is E_FAIL, an error code that is neither of the filter's end codes.
            return (IFilterReturnCodes)0x80004005;
        }
    }

    [Fact]
    public void FilterTextReader_GetTextFails_EndsTheRead()
    {
        // GetUninitializedObject skips the constructor, so no file or real filter is opened.
        // SuppressFinalize keeps the finalizer from running on this partly built object.
        FilterTextReader reader = (FilterTextReader)FormatterServices.GetUninitializedObject(typeof(FilterTextReader));
        GC.SuppressFinalize(reader);
        typeof(FilterTextReader).GetField("ifilter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(reader, new FailingFilter());
        // The read runs on a task with a 5-second limit, so a loop that never ends fails the test
        // instead of hanging it. The read must return an empty string.
        Task<String> read = Task.Run(() => reader.ReadToEnd());
        Assert.True(read.Wait(5000));
        Assert.Equal("", read.Result);
    }
}
