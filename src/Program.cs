/*
 * Rewrites the ID3 tags of every .mp3 file directly inside one folder. Arguments set static flags:
 * -c re-reads each non-empty text field as GB18030 text and saves it as UTF-16, and -e embeds an
 * image file as the tag picture. When both flags are given, each file is converted first and then
 * gets the picture. A missing folder, or -e without a picture, prints usage and exits with code 1.
 */
using System;
using Mp3Lib;
using Id3Lib;
using System.Text;

namespace ID3CmdUtil
{
    class Program
    {
        static bool convert = false;
        static bool embed = false;
        static string path;
        static string pic;
        static void Main(string[] args)
        {
            ParseParam(args);
            // The && binds tighter than ||, so a null pic only matters when -e was given.
            if (path == null || embed && pic == null) { Console.Error.WriteLine("Usage: ID3CmdUtil [-c] [-e PICTURE] FOLDER"); Environment.Exit(1); }

            // The default search covers only the top folder, not subfolders.
            foreach (var item in System.IO.Directory.EnumerateFiles(path, "*.mp3"))
            {
                if (convert)
                    ConvertFile(item);
                if (embed)
                    EmbedFile(item);
            }
        }

        private static void EmbedFile(string filename)
        {
            Mp3File mp3 = new Mp3File(filename);
            TagHandler tag = mp3.TagHandler;
            using (var image = System.Drawing.Image.FromFile(pic)) tag.Picture = image;
            mp3.Update();
        }

        static void ParseParam(string [] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Flags match case-insensitively, but the path keeps its original casing.
                switch (args[i].ToLower())
                {
                    case "-c":
                        convert = true;
                        break;
                    case "-e":
                        embed = true;
                        // Takes the next argument as the picture and skips it. With no next
                        // argument, pic stays null and Main rejects the call.
                        if (++i < args.Length) pic = args[i];
                        break;
                    default:
                        // Any unrecognised argument becomes the folder, so the last one wins.
                        path = args[i];
                        break;
                }
            }
        }

        public static void ConvertFile(string filename)
        {
            Mp3File mp3 = new Mp3File(filename);
            TagHandler tag = mp3.TagHandler;
            tag.SetEncoding("Utf16");
            // Empty fields are skipped and left unchanged.
            if (tag.Album != string.Empty) tag.Album = GB2Unicode(tag.Album);
            if (tag.Artist != string.Empty) tag.Artist = GB2Unicode(tag.Artist);
            if (tag.Disc != string.Empty) tag.Disc = GB2Unicode(tag.Disc);
            if (tag.Composer != string.Empty) tag.Composer = GB2Unicode(tag.Composer);
            if (tag.Genre != string.Empty) tag.Genre = GB2Unicode(tag.Genre);
            if (tag.Comment != string.Empty) tag.Comment = GB2Unicode(tag.Comment);
            if (tag.Title != string.Empty) tag.Title = GB2Unicode(tag.Title);
            if (tag.Track != string.Empty) tag.Track = GB2Unicode(tag.Track);
            if (tag.Year != string.Empty) tag.Year = GB2Unicode(tag.Year);
            if (tag.Lyrics != string.Empty) tag.Lyrics = GB2Unicode(tag.Lyrics);
            mp3.Update();
        }

        //将指定的字符从GB码转换为Unicode码
        //param:要转换的字符
        public static string GB2Unicode(string str)
        {
            System.Text.Encoding gb2312 = System.Text.Encoding.GetEncoding("GB18030");
            System.Text.Encoding iso = System.Text.Encoding.GetEncoding(1252);
            System.Text.Encoding unicode = System.Text.Encoding.Unicode;
            // Code page 1252 turns each character back into one byte, recovering the raw bytes.
            // For example, two characters from a two-byte GB character become two bytes, which
            // decode as one character.
            byte[] gb2312Bytes = iso.GetBytes(str);
            gb2312Bytes = System.Text.Encoding.Convert(gb2312, unicode, gb2312Bytes);
            return System.Text.Encoding.Unicode.GetString(gb2312Bytes);
        }
    }
}
