/*
 * Reads an instruction file of angle-bracket tags mixed with plain text, fills {name} placeholders
 * from a pipe-separated fields file, and writes the result as an A4 PDF with iTextSharp. Main
 * substitutes the fields into a temporary copy, reads that copy back, splits it into tag and text
 * tokens, and passes each token to a handler chosen from its leading word. The handlers share
 * static state: the current paragraph and the current font face, size, colour and alignment. Text,
 * images and rules are appended to the current paragraph, and starting a new paragraph first adds
 * the old one to the document. Fonts are cached by lowercase name, messages go to the log through
 * Library.G, and the exit code reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Text;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.IO;
using Library;
using iTextSharp.text.pdf.draw;
using System.Drawing;
using System.Drawing.Imaging;

namespace satin_pdf_write
{
    /// <summary>
    /// All state is static, so one instance of the program renders one document per process.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Reused by Main and substituteFields to read whole files.
        /// </summary>
        static StreamReader r = null;
        /// <summary>
        /// instructions is the path of the file that is actually parsed: either the temporary
        /// substituted copy or the original command file.
        /// </summary>
        static string instructions, pdffile;
        /// <summary>
        /// substituteFields leaves the substituted text here. Main then replaces it by re-reading
        /// the instructions file, and split walks the result.
        /// </summary>
        static string buffer;
        /// <summary>
        /// Cursor used only by split. It stays -1 until Main loads the buffer and sets it to 0.
        /// Methods that declare a local pos hide this field and do not move the cursor.
        /// </summary>
        static int pos = -1;
        static char[] abuffer;
        /// <summary>
        /// getCommand checks tag words against this string with a substring search, so any piece of
        /// it, such as "&lt;f", also counts as found.
        /// </summary>
        static string commands = "<font<d<write<img<line<br<np<page";

        static PdfContentByte canvas;
        /// <summary>
        /// Keyed by lowercase face name. setFont adds entries the first time a face is requested.
        /// </summary>
        static Dictionary<string, BaseFont> fonts;
        static Document document;
        static FileStream fs;
        static PdfWriter writer;
        /// <summary>
        /// bf and bc are the current face and colour. Every paragraph that doParagraph creates is
        /// built from them, so they carry over from one paragraph to the next.
        /// </summary>
        static BaseFont bf;
        static BaseColor bc;
        /// <summary>
        /// The paragraph being filled. doParagraph adds it to the document before replacing it, and
        /// Main adds the last one.
        /// </summary>
        static Paragraph paragraph;

        static float mLeft = 0f;
        static float mRight = 0f;

        static float rotation = 0;

        static float LineHeight = 18;

        /// <summary>
        /// Kept as text and parsed each time a Font is built, so a non-numeric size makes
        /// float.Parse throw at the next use.
        /// </summary>
        static string fontsize = "12";

        static BaseFont arial;

        /// <summary>
        /// Stays in effect across paragraphs until a font tag with align changes it.
        /// </summary>
        static int alignment = Element.ALIGN_LEFT;

        /// <summary>
        /// Each row names one command-line argument for Library.G.getParameters. Main still checks
        /// for itself that command and output are present.
        /// </summary>
        private static string[,] parameters = new string[,] {
           { "path", "o", Library.G.getExecutablePath(), "satin path" },
       { "command", "m", "", "Input instructions" },
       { "fields", "o", "null", "field substitutions" },
       
           { "output", "m", "", "PDF Files" }
           };

        static Dictionary<string, string> arguments = null;

        static string path;

        static Library.G g;
        /// <summary>
        /// Exit codes: 500 for a missing argument, 1100 when the instruction file can't be read or
        /// is empty, 1101 when the PDF can't be created, and 1 on success.
        /// </summary>
        static int Main(string[] args)
        {
            arguments = Library.G.getParameters(args, parameters);
            path = Library.G.getExecutablePath();
            if (arguments.ContainsKey("path")) path = arguments["path"];
            // The trailing backslash lets doImage append "images\\" directly.
            if (!path.EndsWith("\\")) path += "\\";
            g = new Library.G("PDF-Write", "PDF-write.txt", path);
            g.write_header("", arguments);

            if (!arguments.ContainsKey("command"))
            {
                g.WriteLog("command file required");
                return 500;
            }

            if (!arguments.ContainsKey("output"))
            {
                g.WriteLog("output file name required");
                return 500;
            }
            pdffile = arguments["output"];


            // Falls back to the original command path when the command or fields file can't be
            // read or a '{' has no closing brace. In that case the file is parsed without any
            // substitution.
            instructions = substituteFields();

            try
            {
                // Re-reads the chosen file. Its contents replace whatever substituteFields left in
                // buffer.
                r = new StreamReader(File.Open(instructions, FileMode.Open));
                buffer = r.ReadToEnd();
                r.Close();
                if (buffer == "")
                {
                    g.WriteLog("Empty command file");
                    return 1100;
                }
                abuffer = buffer.ToCharArray();
                pos = 0;
            }
            catch (Exception e)
            {
                g.WriteLog("File open error " + e.Message);
                return 1100;
            }
            FileInfo f = new FileInfo(instructions);
            // Removes the temporary copy. The test looks only at the extension, so it also applies
            // to a command file passed in with a .tmp name.
            if (f.Extension == ".tmp") f.Delete();


            FontFactory.RegisterDirectory("C:\\WINDOWS\\Fonts");
            fonts = new Dictionary<string, BaseFont>();
            // The Verdana faces are loaded up front because setFont's style option and its
            // load-failure fallback look them up by these keys.
            fonts.Add("verdana", BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\Fonts\\verdana.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
            fonts.Add("verdanabold", BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\Fonts\\verdanab.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
            fonts.Add("verdanaitalic", BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\Fonts\\verdanai.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
            fonts.Add("verdanabolditalic", BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\Fonts\\verdanaz.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));

            bf = fonts["verdana"];
            fontsize = "12";
            bc = new BaseColor(Color.Black);

            // Tokenizing happens before the PDF is opened. If split stops early, the run still
            // renders the tokens found up to that point.
            List<string> lst = split();

            document = new Document(PageSize.A4);
          
            try
            {
                fs = new FileStream(pdffile, FileMode.Create);
              
            }
            catch (Exception e)
            {
                g.WriteLog("Error creating output file " + e.Message);
                return 1101;
            }
            writer = PdfWriter.GetInstance(document, fs);
            writer.CompressionLevel = PdfStream.NO_COMPRESSION;
            document.Open();
           
            mLeft = 0;
            mRight = document.Right - Utilities.MillimetersToPoints((mRight / 10));


            // Creates the first paragraph. Nothing is added yet because paragraph is still null,
            // and the two-character phrase gives it 1 mm of spacing before.
            doParagraph("<p");


            foreach (string p in lst)
            {
                // getCommand returns "<p" for anything that starts with "<p", including "<page".
                // Words such as "<write", "<line" or "<br" match no case and don't start with
                // "<p", so they are skipped.
                switch (getCommand(p))
                {
                    case "string":
                        doString(p);
                        break;
                    case "<font":
                        setFont(p);
                        break;
                    case "<img":
                        doImage(p);
                        break;

                    case "<d":
                        drawLine(p);
                        break;

                    case "<np":
                        document.NewPage();
                        break;

                    default:
                        if (p.StartsWith("<p")) doParagraph(p);
                        break;
                }
            }
            // doParagraph only adds a paragraph when a new one starts, so the last one is added
            // here. The document must be closed before the stream it writes to.
            document.Add(paragraph);
            document.Close();
            fs.Close();
           
            g.WriteLog("Success");
            return 1;

        }
        /// <summary>
        /// Returns the path of a temporary file holding the command text with every {name}
        /// replaced. Any read error or unclosed brace returns the command path unchanged instead.
        /// </summary>
        private static string substituteFields()
        {
            try
            {
                r = new StreamReader(File.Open(arguments["command"], FileMode.Open));
                buffer = r.ReadToEnd();

                r.Close();

            }
            catch (Exception e)
            {
                g.WriteLog("File open error " + e.Message);
                return arguments["command"];
            }
            StreamReader sfieldnames = null;
            string fieldText;
            string[] fields;
            Dictionary<string, string> fieldList = new Dictionary<string, string>();
            try
            {
                sfieldnames = new StreamReader(File.Open(arguments["fields"], FileMode.Open));
                fieldText = sfieldnames.ReadToEnd();
                sfieldnames.Close();

            }
            catch (Exception e)
            {
                g.WriteLog("File open error " + e.Message);
                return arguments["command"];
            }

            // The fields file holds name=value entries separated by '|'. Line breaks around the
            // entries are tolerated because CR and LF are stripped from each name.
            fields = fieldText.Split(new char[] { '|' });
            foreach (string field in fields)
            {
                string[] pair = field.Split(new char[] { '=' });
                // An entry is kept only if it splits into exactly two parts, so a value that
                // contains '=' is dropped.
                if (pair.Length == 2)
                {
                    pair[0] = pair[0].Replace("\r", "").Replace("\n", "").Trim().ToLower();
                    pair[1] = pair[1].Replace("\r", "");
                    // Names are trimmed and lowercased, while values keep their spaces and any LF.
                    // A repeated name makes Add throw outside any try block.
                    fieldList.Add(pair[0], pair[1]);
                }
            }


            // The search goes on after each replacement, so a value that itself holds {…} is
            // kept as it is. An unknown name stays in the text without its braces.
            int pos = buffer.IndexOf("{");
            while (pos != -1)
            {
                int pos1 = buffer.IndexOf("}", pos);
                if (pos1 == -1)
                {
                    g.WriteLog("Field close } not found");
                    return arguments["command"];
                }
                string name = buffer.Substring(pos + 1, pos1 - pos - 1);
                // Counts the characters after '}' so the next search can start just past the
                // inserted text. For "A{x}B" with x mapped to "1{y}", tail is 1, the new text is
                // "A1{y}B", and the search starts at index 6 - 1 = 5, so "{y}" is left as it is.
                int tail = buffer.Length - pos1 - 1;
                if (fieldList.ContainsKey(name.Trim().ToLower()))
                {
                    buffer = buffer.Substring(0, pos) + fieldList[name.Trim().ToLower()] + buffer.Substring(pos1 + 1);
                }
                else
                    buffer = buffer.Substring(0, pos) + name + buffer.Substring(pos1 + 1);
                pos = buffer.IndexOf("{", buffer.Length - tail);
            }

            // GetTempFileName creates the file with a .tmp extension, and Main deletes it by that
            // extension after reading.
            string sPath = Path.GetTempFileName();
            StreamWriter sw = new StreamWriter(sPath);
            sw.Write(buffer);
            sw.Flush();
            sw.Close();
            return sPath;
        }
        /// <summary>
        /// Adds a full-width horizontal rule in a paragraph of its own. The rule's thickness comes
        /// from the size parameter and its colour from color.
        /// </summary>
        private static void drawLine(string phrase)
        {
            Dictionary<string, string> s = getParameters(phrase);
            string size;
            if (!s.TryGetValue("size", out size)) size = "4";

            iTextSharp.text.pdf.draw.LineSeparator l = new iTextSharp.text.pdf.draw.LineSeparator();
            l.Percentage = 100f;

            string color;
            if (s.TryGetValue("color", out color))
            {
                if (color == "#") color = "#000000";
                // Expects '#' followed by six hex digits. The first character is skipped rather
                // than checked, and a shorter value makes Substring throw.
                int red = Convert.ToInt32(color.Substring(1, 2), 16);
                int green = Convert.ToInt32(color.Substring(3, 2), 16);
                int blue = Convert.ToInt32(color.Substring(5, 2), 16);
                l.LineColor = new iTextSharp.text.BaseColor(red, green, blue);
            }
            string linewidth;
            if (!s.TryGetValue("size", out linewidth)) linewidth = "3";

            float p;
            if (!(float.TryParse(linewidth, out p))) p = 3;
            // The width is size divided by 5: size=4 gives 0.8 points, and a missing or unparsable
            // size gives 3 / 5 = 0.6.
            l.LineWidth = p / 5f;
            // The offset from the baseline follows the current font size: 12 × 0.9 = 10.8 points.
            l.Offset = float.Parse(fontsize) * 0.9f;
            // The first call adds the pending paragraph and starts an empty one for the rule. The
            // second call adds the rule's paragraph so the text that follows begins afresh.
            doParagraph("<p>");
            paragraph.Add(l);
            doParagraph("<p>");
        }
        /// <summary>
        /// Places an image from the images folder under the satin path. The image can be sized
        /// relative to the text width or scaled by a percentage, and it ends the current paragraph.
        /// </summary>
        private static void doImage(string phrase)
        {

            Dictionary<string, string> s = getParameters(phrase);
            string file;
            if (!s.TryGetValue("src", out file))
            {
                g.WriteLog("img tag has no src parameter");
                return;
            }
            // Any directory in src is discarded, so images are always loaded from path +
            // "images\\".
            int pos = file.LastIndexOf('\\');
            if (pos != -1)
            {
                file = file.Substring(pos + 1);
            }
            file = path + "images\\" + file;

            float a = 0f;
            string size = "0";
            string scale = "0";
            if (!s.TryGetValue("size", out size))
            {
                size = "0";
            }
            else
            {
                // size and scale are both parsed into a. When both are given, a ends up holding
                // scale and the scale branch is taken. A value that can't be parsed counts as
                // absent.
                if (!(float.TryParse(size, out a))) { a = 0f; size = "0"; }
            }
            if (!s.TryGetValue("scale", out scale))
            {
                scale = "0";
            }
            else
            {
                if (!(float.TryParse(scale, out a))) { a = 0f; scale = "0"; }
            }


            iTextSharp.text.Image image = null;
            try
            {
                image = iTextSharp.text.Image.GetInstance(file);
            }
            catch (Exception e)
            {
                g.WriteLog("img error " + e.Message);
                return;
            }


            // With neither size nor scale the image keeps its own size.
            if (scale == "0" && size != "0")
            {
                // size is a percentage of the text width, and the height keeps the image's aspect
                // ratio. With a text width of 500 points and size=40, a becomes 200; a 400 × 300
                // image then gets b = 150.
                a = ((document.PageSize.Width - document.RightMargin - document.LeftMargin)) * a / 100;
                float b = (a / image.Width) * image.Height;
                image.ScaleAbsolute(a, b);
            }
            else if (scale != "0")
                image.ScalePercent(a);

            string align = "";
            if (!s.TryGetValue("align", out align))
            {
                align = "page-centre";
            }

            // Matching is case-insensitive. Any other value leaves the image's alignment as it
            // was.
            if (align.ToLower() == "page-centre") image.Alignment = iTextSharp.text.Image.ALIGN_CENTER;
            else if (align.ToLower() == "page-left") image.Alignment = iTextSharp.text.Image.ALIGN_LEFT;
            else if (align.ToLower() == "page-right") image.Alignment = iTextSharp.text.Image.ALIGN_RIGHT;

            // Added to the pending paragraph, which is flushed at once so the image isn't followed
            // by text on the same paragraph.
            paragraph.Add(image);
            doParagraph("<p>");


        }

        /// <summary>
        /// Adds the pending paragraph to the document and starts a new one, taking its spacing
        /// before from the tag. The new paragraph's font, colour and alignment come from the shared
        /// state.
        /// </summary>
        private static void doParagraph(string phrase)
        {
            if (paragraph != null) document.Add(paragraph);
            paragraph = new Paragraph();
            // A phrase longer than 8 characters is logged, but the new paragraph is still created,
            // with no spacing before.
            if (phrase.Length > 8)
            {
                g.WriteLog("Error in paragraph definition:" + phrase);
            }
            else
                if (phrase.Length > 3)
                {
                    float s = 0f;
                    // Whatever lies between "<p" and the final character is read as tenths of a
                    // millimetre. For "<p25>", "25" becomes 2.5 mm, about 7.09 points. Text that
                    // doesn't parse leaves the spacing unset.
                    if (Single.TryParse(phrase.Substring(2, phrase.Length - 3), out s))
                    {
                        s = Utilities.MillimetersToPoints(s / 10);
                        paragraph.SpacingBefore = s;
                    }
                }
                else
                {
                    // "<p" and "<p>" get a default of 1 mm.
                    float space = Utilities.MillimetersToPoints(1);
                    paragraph.SpacingBefore = space;
                }
            // The leading is 1.2 × the font size, for example 14.4 points at size 12.
            paragraph.SetLeading(0, 1.2f);


            // The style is always NORMAL here, so a style set by a font tag ends with its
            // paragraph.
            paragraph.Font = new iTextSharp.text.Font(bf, Convert.ToSingle(fontsize), iTextSharp.text.Font.NORMAL, bc);
            paragraph.Alignment = alignment;
        }
        /// <summary>
        /// Applies a font tag to the current paragraph's font. The attributes are read in a fixed
        /// order (face, size, color, align, style), and each step rebuilds the Font, so style
        /// applies last.
        /// </summary>
        private static void setFont(string phrase)
        {
            Dictionary<string, string> s = getParameters(phrase);

            string face = "";
            if (s.TryGetValue("face", out face))
            {
                face = face.ToLower();
                BaseFont previous = bf;
                // A miss sets bf to null through the out argument. This is why previous is saved
                // beforehand and restored for an unsupported face.
                if (!fonts.TryGetValue(face, out bf))
                {
                    try
                    {
                        switch (face)
                        {

                            case "arial":
                                fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\arial.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                break;
                            case "arial bold":
                                fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\arialbd.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                break;
                            case "arial black":
                                fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\ariblk.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                break;
                            case "arial narrow":
                                fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\ARIALN.TTF", BaseFont.CP1252, BaseFont.EMBEDDED));
                                break;
                            case "arial italic":
                                fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\ariali.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                break;
                            case "arial bold italic":
                                fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\arialbi.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                break;
                            case "courier new":
                                // Uses iText's built-in Courier, which is not embedded, instead of
                                // a system font file.
                                fonts.Add(face, BaseFont.CreateFont(BaseFont.COURIER, BaseFont.CP1252, BaseFont.NOT_EMBEDDED));
                                break;
                            case "garamond":
                                if (File.Exists(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\gara.ttf")) fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\gara.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                else
                                    if (File.Exists("install\\fonts\\gar_____.ttf")) fonts.Add(face, BaseFont.CreateFont("install\\fonts\\gar_____.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                    else
                                    {
                                        g.WriteLog("Garamond does not exist");
                                        fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\arial.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                    }
                                break;
                            case "garamond bold":
                                if (File.Exists(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\garabd.ttf")) fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\garabd.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                else
                                    if (File.Exists("install\\fonts\\garb____.ttf")) fonts.Add(face, BaseFont.CreateFont("install\\fonts\\garb____.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                    else
                                    {
                                        g.WriteLog("Garamond does not exist");
                                        fonts.Add(face, BaseFont.CreateFont(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\fonts\\arialbd.ttf", BaseFont.CP1252, BaseFont.EMBEDDED));
                                    }
                                break;

                            default:
                                g.WriteLog("Font not supported " + face);
                                // An unsupported face keeps the previous one and returns before
                                // size, colour, align and style are read.
                                bf = previous;
                                return;
                        }
                        // If creating the font throws, the catch sets Verdana without caching it,
                        // so the same face is tried again on the next tag.
                        bf = fonts[face];

                    }
                    catch { bf = fonts["verdana"]; };
                }
                paragraph.Font = new iTextSharp.text.Font(bf, float.Parse(fontsize), iTextSharp.text.Font.NORMAL, bc);
            }
            string size = "";
            if (s.TryGetValue("size", out size))
            {
                // The new size persists for later paragraphs and for drawLine's offset.
                fontsize = size;
                paragraph.Font = new iTextSharp.text.Font(bf, float.Parse(fontsize), iTextSharp.text.Font.NORMAL, bc);
            }

            string color = "";
            if (s.TryGetValue("color", out color))
            {
                if (color == "#") color = "#000000";
                int red = Convert.ToInt32(color.Substring(1, 2), 16);
                int green = Convert.ToInt32(color.Substring(3, 2), 16);
                int blue = Convert.ToInt32(color.Substring(5, 2), 16);
                // The colour becomes the shared bc, so later paragraphs and fonts keep it.
                bc = new BaseColor(red, green, blue);
                paragraph.Font = new iTextSharp.text.Font(bf, float.Parse(fontsize), iTextSharp.text.Font.NORMAL, bc);
            }
            string align = "";
            if (s.TryGetValue("align", out align))
            {
                // Only the exact uppercase letters L, C and R are recognised. Any other value
                // reapplies the current alignment.
                if (align == "L") alignment = iTextSharp.text.pdf.PdfPCell.ALIGN_LEFT;
                else if (align == "C") alignment = iTextSharp.text.pdf.PdfPCell.ALIGN_CENTER;
                else if (align == "R") alignment = iTextSharp.text.pdf.PdfPCell.ALIGN_RIGHT;
                paragraph.Alignment = alignment;
            }

            string style = "";
            if (s.TryGetValue("style", out style))
            {
                // Italic and bold always switch to the Verdana italic or bold face, whatever face
                // is current. Underline keeps the paragraph's current face.
                if (style == "i") paragraph.Font = new iTextSharp.text.Font(fonts["verdanaitalic"], float.Parse(fontsize), iTextSharp.text.Font.ITALIC, bc);
                else if (style == "b") paragraph.Font = new iTextSharp.text.Font(fonts["verdanabold"], float.Parse(fontsize), iTextSharp.text.Font.BOLD, bc);
                else if (style == "ul") paragraph.Font = new iTextSharp.text.Font(paragraph.Font.BaseFont, float.Parse(fontsize), iTextSharp.text.Font.UNDERLINE, bc);
            }



        }
        /// <summary>
        /// Appends a text token to the current paragraph using the paragraph's current font. Chunks
        /// already added keep the font they were created with.
        /// </summary>
        private static void doString(string phrase)
        {
            phrase = phrase.Replace("\n", " ");
            phrase = phrase.Replace("\r", "");
            // Trimming removes spaces next to a tag, so "Hello <font size=14>world" produces the
            // chunks "Hello" and "world" with no space between them.
            phrase = phrase.Trim();
            if (phrase.Length == 0) return;
            paragraph.Add(new Chunk(phrase, paragraph.Font));
        }
        /// <summary>
        /// Parses name=value pairs after the tag word into a dictionary. For `&lt;img src="a b.png"
        /// size=50&gt;` the result is src = "a b.png" and size = "50". A tag with no space after
        /// its word yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> getParameters(string command)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            int pos = 0;
            char[] a1 = command.ToCharArray();

            //go to the first space
            while (a1[pos] != ' ')
            {
                pos++;
                if (pos == a1.Length) return results;
            }

            while (pos != a1.Length)
            {
                //go to the first non-space
                while (a1[pos] == ' ') 
                {
                    pos++;
                    if (pos == a1.Length) return results;
                }
                // A '>' where a name would start ends the tag normally.
                if (a1[pos] == '>') return results;
                int start = pos;

                while (a1[pos] != '=')
                {
                    pos++;
                    // A name without '=' ends parsing, and the pairs read so far are returned.
                    if (pos == a1.Length) return results;
                }
                string name = command.Substring(start, pos - start).Trim();

                pos++;
                while (a1[pos] == ' ')
                {
                    pos++;
                    if (pos == a1.Length) return results;
                }
                // A value may be quoted with '"' or '|'. It runs to the next occurrence of the
                // same character, which is excluded from the result. The '|' form also carries
                // angle brackets through split.
                string quotes = "|\"";
                int start1 = pos;
                string res = "";
                if (quotes.IndexOf(a1[pos]) != -1)
                {
                    char endq = a1[pos];

                    start1++;
                    pos++;
                    while ( a1[pos] != endq)
                    {
                        pos++;
                        if (pos == a1.Length) return results;
                    }


                    res = command.Substring(start1, pos - start1);
                    pos++;
                }
                else
                {
                    // An unquoted value ends at a space or '>'. If the text ends first, that last
                    // pair is dropped.
                    while (a1[pos] != '>' && a1[pos] != ' ')
                    {
                        pos++;
                        if (pos == a1.Length) return results;
                    }
                    res = command.Substring(start1, pos - start1).Trim();
                }
                // A repeated parameter name makes Add throw.
                results.Add(name, res);
            }
            return results;
        }
        /// <summary>
        /// Cuts the buffer into tokens: a tag token runs from '&lt;' through the next '&gt;', and a
        /// text token runs up to the next '&lt;' or '&gt;'. The cursor is the shared pos, so this
        /// must run once, after Main sets pos to 0.
        /// </summary>
        private static List<string> split()
        {
            List<string> splitlist = new List<string>();
            while (pos < buffer.Length)
            {
                string s = "";
                if (abuffer[pos] == '<')
                {
                    s = "<";
                    pos++;
                }
                while (abuffer[pos] != '<' && abuffer[pos] != '>')
                {

                    // Text between a pair of '|' is copied with both pipes and any angle brackets
                    // inside, so those brackets don't end the token. An unmatched pipe is logged
                    // and ends tokenizing with the tokens collected so far.
                    if (abuffer[pos] == '|')
                    {
                        s += abuffer[pos];
                        pos++;
                        while (abuffer[pos] != '|')
                        {
                            s += abuffer[pos];
                            pos++;
                            if (pos == buffer.Length)
                            {
                                g.WriteLog("Mismatched | ");
                                return splitlist;
                            }
                        }

                    }
                    if (pos == buffer.Length) { break; }
                    s += abuffer[pos];
                    pos++;
                    if (pos == buffer.Length) { break; }

                }
                // The closing '>' is kept in the token, which getParameters uses as its end
                // marker.
                if (pos != buffer.Length)
                    if (abuffer[pos] == '>')
                    {
                        s += abuffer[pos];
                        pos++;
                    }

                if (s.Length > 0) splitlist.Add(s);
            }
            return splitlist;
        }
        /// <summary>
        /// Returns the lowercase tag word, "&lt;p" for any token starting with "&lt;p", or "string"
        /// for text.
        /// </summary>
        private static string getCommand(string phrase)
        {
            if (phrase.Length == 0) return null;

            string r = "";
            // This check comes before the word scan, so "<page" and "<p25>" all come back as "<p".
            if (phrase.StartsWith("<p")) return "<p";

            int pos = 0;
            char[] a = phrase.ToCharArray();
            // A phrase with no space and no '>' is text, and so is one that starts with either.
            while (a[pos] != ' ' && a[pos] != '>')
            {
                r += a[pos];
                pos++;
                if (pos == phrase.Length) return "string";
            }
            if (r.Length == 0) return "string";
            // Only a word that starts with '<' can be a command. Membership is a substring test
            // on commands, and words that are not found are treated as text.
            if (r[0] != '<' || commands.IndexOf(r.ToLower()) == -1) return "string";
            return r.ToLower();


        }
    }
}
