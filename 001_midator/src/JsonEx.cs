/*
 * Converts Bitmap, Image and DateTime values for Json.NET and supplies the serializer settings
 * that register it. Pictures are saved as BMP bytes and written as the JSON text of that byte
 * array; reading takes that string (or plain base64 text, wrapped in quotes), turns it into
 * bytes and rebuilds a Bitmap. Dates are written as text to the second and parsed back with
 * TryParse. The two hex helpers stand apart from the converter.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing.Imaging;

namespace midator
{
    public class JsonEx : JsonConverter
    {
        /// <summary>
        /// Returns a new settings object on each call, with compact output and this converter
        /// registered; FmApi assigns this method itself to JsonConvert.DefaultSettings.
        /// </summary>
        public static JsonSerializerSettings JsonDefaultSetting()
        {
            return new JsonSerializerSettings()
            {
                Formatting = Formatting.None,
                Converters = { new JsonEx() }
            };
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is Bitmap || value is Image)
            {
                Bitmap bmp = (Bitmap)value;
                byte[] bt = null;
                if (bmp != null)
                {
                    MemoryStream ms = new MemoryStream();
                    // Encodes as BMP whatever format the picture came from.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    bt = ms.GetBuffer();
                    ms.Close();
                    // SerializeObject turns the byte array into a quoted base64 JSON string, and
                    // that whole text becomes the string value written.
                    writer.WriteValue(JsonConvert.SerializeObject(bt));
                }
                else
                {
                    writer.WriteValue("null");
                }
            }
            else if (value is DateTime)
            {
                DateTime dt = (DateTime)value;
                // Writes to whole seconds in 24-hour form; milliseconds and DateTimeKind are not
                // kept.
                writer.WriteValue(dt.ToString("yyyy-MM-dd HH:mm:ss"));
            }

        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string objname = objectType.Name;
            switch (objname)
            {
                case "Bitmap":
                case "Image":
                    {
                        if (reader.Value == null)
                        {
                            return null;
                        }
                        // The text WriteJson wrote is already a quoted base64 JSON string; plain
                        // base64 text is wrapped in quotes first. Json.NET then returns its bytes.
                        string text = (string)reader.Value;
                        byte[] buffer = JsonConvert.DeserializeObject<byte[]>(text.StartsWith("\"") ? text : "\"" + text + "\"");
                        MemoryStream ms = new MemoryStream(buffer);
                        // A picture read from a stream needs that stream for its whole life, so a
                        // copy is returned and the stream can be closed.
                        Bitmap bc;
                        using (Image img = Bitmap.FromStream(ms)) { bc = new Bitmap(img); }
                        ms.Close();
                        return bc;
                    }
                case "DateTime":
                    {
                        // A missing value and an unparsable one both give DateTime.MinValue,
                        // because TryParse leaves dt at its default when it fails.
                        if (reader.Value == null) { return DateTime.MinValue; }
                        DateTime.TryParse(reader.Value.ToString(), out DateTime dt);
                        return dt;

                    }
            }
            // Other types are not converted here; CanConvert keeps them from being passed in.
            return null;
        }
        public override bool CanConvert(Type objectType)
        {
            // Matches on the simple type name only, so a type named Bitmap, Image or DateTime in
            // any namespace is claimed, while DateTime? (named Nullable`1) is not.
            switch (objectType.Name)
            {
                case "Bitmap":
                case "DateTime":
                case "Image":
                    {
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Reads hex text into bytes: spaces are removed, the first start characters skipped, then
        /// each pair of characters is read as one base-16 byte, e.g. "0A FF" gives {0x0A, 0xFF}. An
        /// odd last character is ignored; the first bad pair stops parsing, returns false and puts
        /// the exception text in msg.
        /// </summary>
        private static bool StrToHex(string str, int start, int size, out byte[] ret, out String msg)
        {
            msg = "";
            str = str.Replace(" ", "");
            int sc = 0;
            str = str.Substring(start);
            ret = new byte[str.Length / 2];

            byte[] OldBuf = System.Text.Encoding.Default.GetBytes(str);
            byte[] by = new byte[2];
            for (int i = 0; i < OldBuf.Length / 2; i++)
            {
                try
                {
                    by[0] = OldBuf[i * 2];
                    by[1] = OldBuf[i * 2 + 1];
                    ret[sc++] = Convert.ToByte(System.Text.Encoding.Default.GetString(by), 16);
                }
                catch (Exception ex)
                {
                    msg = msg + ex.Message;
                    return false;
                }
            }
            return true;
        }
        public static string Hex2Str(byte[] by, int start, int size)
        {
            StringBuilder sb = new StringBuilder();
            // A size of -1 means the rest of the array from start; any other size renders exactly
            // that many bytes from start.
            if (size == -1)
            {
                size = by.Length - start;
            }
            for (int i = 0; i < size; i++)
            {
                // Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} becomes "0AFF".
                sb.Append(by[i + start].ToString("X2"));
            }
            return sb.ToString();
        }

    }

}
