/*
 * Each test runs the built satin_pdf_write.exe as a child process under Mono in its own temporary
 * folder, then checks its exit code, its log file and the PDF it writes. Run builds the command
 * line and environment. Log and Pdf read the results back. Pdf also inflates the page streams so
 * that assertions can match the drawing operators as plain text. A successful run exits with 1,
 * and the error cases use larger codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built satin_pdf_write.exe under Mono as the README's start command does, with path= a
// fresh folder holding images/logo.png, and reads its exit code, log and PDF.
public class ProgramTests
{
    static readonly DirectoryInfo Bin = new DirectoryInfo(AppContext.BaseDirectory); // tests/bin/<configuration>/net10.0
    /// <summary>
    /// Four levels up from tests/bin/&lt;configuration&gt;/net10.0 is the repository root.
    /// </summary>
    static readonly string Root = Bin.Parent.Parent.Parent.Parent.FullName;
    /// <summary>
    /// Bin.Parent.Name is the configuration, so the test uses the program built in the same
    /// configuration.
    /// </summary>
    static readonly string Exe = Path.Combine(Root, "src", "bin", Bin.Parent.Name, "net48", "satin_pdf_write.exe");

    // A red PNG of 4 x 2 pixels.
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR42mP4z8AARwzIHABvqgf5aN2vpwAAAABJRU5ErkJggg==";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("satin").FullName;

    public ProgramTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "images"));
        File.WriteAllBytes(Path.Combine(dir, "images", "logo.png"), Convert.FromBase64String(Png));
        // Order is capitalised here but written {ORDER} in a test, so that test also checks that
        // field names match regardless of case.
        File.WriteAllText(Path.Combine(dir, "fields.txt"), "name=Alice|Order=42");
    }

    int Run(string instructions, params string[] args)
    {
        File.WriteAllText(Path.Combine(dir, "in.txt"), instructions);
        ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add(Exe);
        // With no arguments given, the default command and output names are used.
        foreach (string arg in args.Length > 0 ? args : new[] { "command=in.txt", "output=out.pdf" }) start.ArgumentList.Add(arg);
        // path= is always added so that the program's log and its relative file names resolve
        // inside the test folder.
        start.ArgumentList.Add("path=" + dir);
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
        start.Environment["SystemRoot"] = Path.Combine(Root, "stubs", "Windows");
        using Process p = Process.Start(start);
        // Standard output is drained before waiting, so the child cannot block on a full pipe.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
    }

    string Log() => File.ReadAllText(Path.Combine(dir, "PDF-write.txt"));

    // The PDF's bytes with its page contents inflated: the served iTextSharp deflates them even
    // at NO_COMPRESSION.
    string Pdf()
    {
        byte[] pdf = File.ReadAllBytes(Path.Combine(dir, "out.pdf"));
        // Latin-1 maps each byte to exactly one char, so the regex match offsets are also byte
        // offsets into pdf.
        string text = Encoding.Latin1.GetString(pdf);
        // Each match ends where the compressed data starts, and its captured /Length gives the
        // number of bytes to inflate.
        foreach (Match m in Regex.Matches(text, @"/Length (\d+)/Filter/FlateDecode>>stream\r?\n"))
        {
            using ZLibStream z = new ZLibStream(new MemoryStream(pdf, m.Index + m.Length, int.Parse(m.Groups[1].Value)), CompressionMode.Decompress);
            // The inflated text is appended rather than substituted, so the raw objects such as
            // /BaseFont stay searchable.
            text += new StreamReader(z, Encoding.Latin1).ReadToEnd();
        }
        return text;
    }

    [Fact]
    public void WritesTextRunsAndParagraphs()
    {
        Assert.Equal(1, Run("Dear Alice\n<p50>Your |order<1>| shipped\n<page>Last line<p> with a space<p>in stock"));
        string pdf = Pdf();
        Assert.Contains("(Dear Alice)Tj", pdf);
        Assert.Contains("0 -14.17 Td", pdf);
        Assert.Contains("order<1>", pdf);
        Assert.Contains("(Last line)Tj", pdf);
        Assert.Contains("(with a space)Tj", pdf);
        Assert.Contains("(in stock)Tj", pdf);
        Assert.Contains("Success", Log());
        // The program must leave nothing behind in its temporary folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "tmp")));
    }

    [Fact]
    public void FillsFieldsAndDropsTheBracesOfUnknownNames()
    {
        Assert.Equal(1, Run("Dear {name}, order {ORDER} for {nobody}", "command=in.txt", "fields=fields.txt", "output=out.pdf"));
        // A name missing from fields.txt loses its braces and keeps its text.
        Assert.Contains("(Dear Alice, order 42 for nobody)Tj", Pdf());
    }

    [Fact]
    public void FieldWithoutCloseBraceRunsTheInstructionsUnsubstituted()
    {
        Assert.Equal(1, Run("Dear {name} and {name", "command=in.txt", "fields=fields.txt", "output=out.pdf"));
        Assert.Contains("(Dear {name} and {name)Tj", Pdf());
        Assert.Contains("Field close } not found", Log());
    }

    [Fact]
    public void FontTagSetsFaceSizeColourAndStyle()
    {
        Assert.Equal(1, Run("<font face=arial size=14 color=#0000FF>Arial text<font face=\"courier new\">Courier text<p>" +
            "<font face=garamond>Garamond text<font face=comic size=20>Comic text<p>Next<p><font style=b>Bold text"));
        string pdf = Pdf();
        Assert.Contains("/BaseFont/Courier", pdf);
        Assert.Contains("LiberationSans", pdf);
        Assert.Contains("DejaVuSans-Bold", pdf);
        Assert.DoesNotContain("Helvetica", pdf);
        Assert.Contains(" 14 Tf", pdf);
        // The unsupported comic face also drops its size 20.
        Assert.DoesNotContain(" 20 Tf", pdf);
        Assert.Contains("0 0 1 rg", pdf);
        string log = Log();
        Assert.Contains("Garamond does not exist", log);
        Assert.Contains("Font not supported comic", log);
    }

    [Fact]
    public void ImageComesFromTheImagesFolderSizedOrScaled()
    {
        Assert.Equal(1, Run("<img src=C:\\pics\\logo.png size=50 align=page-left><img src=logo.png scale=200><img src=logo.png>"));
        string pdf = Pdf();
        Assert.Contains("/Subtype/Image", pdf);
        // size=50 gives half of the 523 points between 36 and 559 that the rule line spans, so the
        // width is 261.5. The height is 130.75, keeping the 2:1 pixel ratio, and page-left puts x
        // at 36. The C:\pics prefix is ignored in favour of images/logo.png.
        Assert.Contains("261.5 0 0 130.75 36 ", pdf);
        // scale=200 doubles the 4 x 2 image to 8 x 4, and an image with no attributes keeps 4 x 2.
        Assert.Contains("8 0 0 4 ", pdf);
        Assert.Contains("4 0 0 2 ", pdf);
    }

    [Fact]
    public void MissingImageIsLoggedAndThePdfStillWritten()
    {
        Assert.Equal(1, Run("Before<img src=none.png size=50>"));
        Assert.Contains("img error", Log());
        string pdf = Pdf();
        Assert.Contains("(Before)Tj", pdf);
        Assert.DoesNotContain("/Subtype/Image", pdf);
    }

    [Fact]
    public void RuleLineTakesSizeAndColour()
    {
        Assert.Equal(1, Run("Above<d size=5 color=#FF0000>Below"));
        Assert.Matches(@"1 w\n1 0 0 RG\n36 [\d.]+ m\n559 [\d.]+ l\nS", Pdf());
    }

    [Fact]
    public void NpStartsANewPage()
    {
        Assert.Equal(1, Run("First<p><np>Second"));
        Assert.Contains("/Count 2", Pdf());
    }

    [Theory]
    [InlineData("Text", "output=out.pdf", 500, "command file required")]
    [InlineData("Text", "command=in.txt", 500, "output file name required")]
    [InlineData("Text", "command=none.txt output=out.pdf", 1100, "File open error")]
    [InlineData("", "command=in.txt output=out.pdf", 1100, "Empty command file")]
    [InlineData("Text", "command=in.txt output=no/such/folder/out.pdf", 1101, "Error creating output file")]
    public void FailureGivesExitCodeAndLogLine(string instructions, string args, int code, string message)
    {
        // Unix keeps only the low 8 bits of an exit code: 500 becomes 244, 1100 becomes 76 and
        // 1101 becomes 77.
        Assert.Equal(code % 256, Run(instructions, args.Split(' ')));
        Assert.Contains(message, Log());
        Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
    }
}
