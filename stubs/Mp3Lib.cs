// Stand-in for the Mp3Lib/Id3Lib tag library that Program.cs calls, with only the members it uses;
// the ID3v2 work is handed on to TagLibSharp.
using System;
using System.Linq;
using System.Text;
using TagLib;
using TagLib.Id3v2;
using Tag = TagLib.Id3v2.Tag;

namespace Mp3Lib
{
    public class Mp3File
    {
        readonly TagLib.Mpeg.AudioFile file;

        public Mp3File(string filename)
        {
            file = new TagLib.Mpeg.AudioFile(filename);
            // Only the ID3v2 tag is ours: TagLibSharp would add an ID3v1 tag that the file lacks.
            file.RemoveTags(TagTypes.Id3v1 & ~file.TagTypesOnDisk);
            TagHandler = new Id3Lib.TagHandler((Tag)file.GetTag(TagTypes.Id3v2, true));
        }

        public Id3Lib.TagHandler TagHandler { get; private set; }

        public void Update()
        {
            file.Save();
        }
    }
}

namespace Id3Lib
{
    public class TagHandler
    {
        readonly Tag tag;
        StringType? encoding; // null keeps each set frame's own encoding

        public TagHandler(Tag tag)
        {
            this.tag = tag;
        }

        public void SetEncoding(string name)
        {
            encoding = (StringType)Enum.Parse(typeof(StringType), name, true);
        }

        public string Album { get { return GetText("TALB"); } set { SetText("TALB", value); } }
        public string Artist { get { return GetText("TPE1"); } set { SetText("TPE1", value); } }
        public string Disc { get { return GetText("TPOS"); } set { SetText("TPOS", value); } }
        public string Composer { get { return GetText("TCOM"); } set { SetText("TCOM", value); } }
        public string Genre { get { return GetText("TCON"); } set { SetText("TCON", value); } }
        public string Title { get { return GetText("TIT2"); } set { SetText("TIT2", value); } }
        public string Track { get { return GetText("TRCK"); } set { SetText("TRCK", value); } }
        // TagLibSharp holds an ID3v2.3 TYER frame as TDRC and writes it back as TYER.
        public string Year { get { return GetText("TDRC"); } set { SetText("TDRC", value); } }

        public string Comment
        {
            get { var f = tag.GetFrames<CommentsFrame>().FirstOrDefault(); return f == null ? string.Empty : Read(f.Text, f.TextEncoding); }
            set { var f = tag.GetFrames<CommentsFrame>().FirstOrDefault() ?? CommentsFrame.Get(tag, "", "eng", true); f.Text = value; f.TextEncoding = encoding ?? f.TextEncoding; }
        }

        public string Lyrics
        {
            get { var f = tag.GetFrames<UnsynchronisedLyricsFrame>().FirstOrDefault(); return f == null ? string.Empty : Read(f.Text, f.TextEncoding); }
            set { var f = tag.GetFrames<UnsynchronisedLyricsFrame>().FirstOrDefault() ?? UnsynchronisedLyricsFrame.Get(tag, "", "eng", true); f.Text = value; f.TextEncoding = encoding ?? f.TextEncoding; }
        }

        public System.Drawing.Image Picture
        {
            set
            {
                var stream = new System.IO.MemoryStream();
                value.Save(stream, value.RawFormat);
                tag.Pictures = new IPicture[] { new TagLib.Picture(new ByteVector(stream.ToArray())) };
            }
        }

        string GetText(string id)
        {
            var f = TextInformationFrame.Get(tag, id, false);
            return f == null ? string.Empty : Read(f.ToString(), f.TextEncoding);
        }

        void SetText(string id, string value)
        {
            var f = TextInformationFrame.Get(tag, id, true);
            f.Text = new[] { value };
            f.TextEncoding = encoding ?? f.TextEncoding;
        }

        // ISO-8859-1 text is handed out as code page 1252, so that bytes in 0x80-0x9F come back too.
        static string Read(string text, StringType type)
        {
            return type == StringType.Latin1 ? Encoding.GetEncoding(1252).GetString(Encoding.GetEncoding("iso-8859-1").GetBytes(text)) : text;
        }
    }
}
