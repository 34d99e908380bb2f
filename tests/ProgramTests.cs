/*
 * Builds a small MP3 whose ID3v2.3 text is GB-encoded, runs the built program on it and checks the
 * bytes left on disk. The helpers assemble the tag, and Run returns the file with one char per
 * byte.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

public class ProgramTests
{
    // Reads and writes bytes as chars, one each.
    static readonly Encoding Bytes = Encoding.GetEncoding("iso-8859-1");

    static string Gb(string text) => Bytes.GetString(Encoding.GetEncoding("GB18030").GetBytes(text));
    /// <summary>
    /// Encoding byte 1, then the FF FE byte order mark and UTF-16LE bytes.
    /// </summary>
    static string Utf16(string text) => "\u0001\u00FF\u00FE" + Bytes.GetString(Encoding.Unicode.GetBytes(text));
    /// <summary>
    /// Frame header: the id, four size bytes with only the last one set (so bodies stay under 256
    /// bytes), then two flag bytes.
    /// </summary>
    static string Frame(string id, string body) => id + "\0\0\0" + (char)body.Length + "\0\0" + body;

    // Runs the program as a user does, in a new folder holding cover.png and a.mp3, whose ID3v2.3
    // text frames hold GB bytes with encoding byte 0; returns a.mp3 as it is then.
    static string Run(string args)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        new Bitmap(16, 12).Save(Path.Combine(dir, "cover.png"), System.Drawing.Imaging.ImageFormat.Png);
        var tag = Frame("TIT2", "\0" + Gb("經典")) + Frame("TPE1", "\0" + Gb("鄧麗君")) + Frame("COMM", "\0chi\0" + Gb("評論"));
        // Four MPEG-1 Layer III frames at 128 kbps and 44.1 kHz, each 3 + 414 = 417 bytes long.
        var audio = string.Concat(Enumerable.Repeat("\u00FF\u00FB\u0090" + new string('\0', 414), 4));
        // Only the low byte of the synchsafe size is set, so the tag must stay under 128 bytes.
        // Here it is 15 + 17 + 19 = 51.
        File.WriteAllBytes(Path.Combine(dir, "a.mp3"), Bytes.GetBytes("ID3\u0003\0\0\0\0\0" + (char)tag.Length + tag + audio));
        var process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ID3CmdUtil.exe") + " " + args) { UseShellExecute = false, WorkingDirectory = dir });
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return Bytes.GetString(File.ReadAllBytes(Path.Combine(dir, "a.mp3")));
    }

    [Fact]
    public void ConvertRewritesGbFieldsAsUtf16AndAddsNone()
    {
        var file = Run("-c .");
        Assert.Contains(Utf16("經典"), file);
        Assert.Contains(Utf16("鄧麗君"), file);
        // In COMM, the language and description lie between the encoding byte and the text, so
        // only the text bytes are searched for.
        Assert.Contains(Utf16("評論").Substring(3), file);
        Assert.Single(Regex.Matches(file, "COMM"));
        // A frame id followed by a zero size byte would be an added frame. TAG would be an ID3v1
        // tag.
        Assert.DoesNotMatch("(TALB|TPOS|TCOM|TCON|TRCK|TYER|USLT)\0|TAG", file);
    }

    [Fact]
    public void ConvertThenEmbedKeepsTextAndPicture()
    {
        var file = Run("-c -e cover.png .");
        Assert.Contains(Utf16("經典"), file);
        Assert.Single(Regex.Matches(file, "APIC"));
        var image = Image.FromStream(new MemoryStream(Bytes.GetBytes(file.Substring(file.IndexOf("\u0089PNG")))));
        Assert.Equal(new Size(16, 12), image.Size);
    }
}
