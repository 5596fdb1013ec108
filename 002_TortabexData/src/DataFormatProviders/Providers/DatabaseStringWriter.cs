/*
 * Reads and writes strings as a five-byte header followed by the encoded bytes. The header holds
 * one byte naming the encoding and a four-byte byte count. Because the encoding is stored with the
 * data, a reader decodes each string with whatever encoding it was written in.
 */
using System;
using System.Text;
using System.IO;


namespace Tortabex.Data.DataFormatProviders.Providers
{
    public static class DatabaseStringWriter
    {
        static Encoding MapEncoding(DataStringEncoding encoding) {
            switch (encoding) {
                case DataStringEncoding.UTF32: return Encoding.UTF32;
                case DataStringEncoding.BigEndianUnicode: return Encoding.BigEndianUnicode;
                case DataStringEncoding.Unicode: return Encoding.Unicode;
                case DataStringEncoding.UTF8: return Encoding.UTF8;
                case DataStringEncoding.UTF7: return Encoding.UTF7;
                case DataStringEncoding.ASCII: return Encoding.ASCII;
                default:
                    throw new NotSupportedException("DataStringEncoding: " + encoding.ToString());
            }
        }

        public static int DatabaseStringHeaderSize {
            // One encoding byte plus a 32-bit length makes 5 bytes. For example, "ab" in UTF-8
            // takes 5 + 2 = 7 bytes in total.
            get { return sizeof(byte) + sizeof(int); }
        }

        public static void WriteStringAttributed(Stream target, string value, DataStringEncoding encoding = DataStringEncoding.UTF8)
        {
            // A null string is stored as empty, so it reads back as an empty string rather than
            // null.
            if (value == null) value = string.Empty;

            if (target == null) throw new ArgumentNullException("target");

            Encoding enc = MapEncoding(encoding);
            byte[] buf = new byte[DatabaseStringHeaderSize];
            byte[] b0 = enc.GetBytes(value);
            buf[0] = (byte)encoding;
            BitConvertionHelper.WriteInt32(buf, 1, b0.Length);
            target.Write(buf, 0, buf.Length);
            target.Write(b0, 0, b0.Length);
        }

        public static string ReadStringAttributed(Stream source, long maxLength = 32768)
        {
            byte[] buf = new byte[DatabaseStringHeaderSize];
            // A stream too short for the header reads as an empty string instead of failing.
            if (source.Read(buf, 0, buf.Length) < buf.Length) return string.Empty;
            DataStringEncoding de = (DataStringEncoding)buf[0];
            int l = BitConvertionHelper.ReadInt32(buf, 1);
            // The limit counts encoded bytes, not characters. With the default of 32768, a UTF-16
            // string of more than 16384 characters is rejected.
            if (l > maxLength) throw new InvalidDataException("La taille du flux est trop importante");
            Encoding enc = MapEncoding(de);
            System.MTBufferItem mtbuf = System.MTMemoryBuffer.DefaultMTBuffer.AllocateBuffer();
            int n;
            // A payload that fits is decoded from the pooled buffer, which the using block
            // releases. A longer payload releases the pooled buffer at once and reads into an
            // array of exactly l bytes.
            if (mtbuf.Data.Length >= l) {
                using (mtbuf) {
                    n = source.Read(mtbuf.Data, 0, l);
                    if (n != l) throw new InvalidDataException(string.Format("Flux invalide. Lut : {0}, attendu : {1}", n, l));
                    return enc.GetString(mtbuf.Data, 0, n);
                }
            } else {
                mtbuf.Dispose();
                byte[] obuf = new byte[l];
                n = source.Read(obuf, 0, l);
                if (n != l) throw new InvalidDataException(string.Format("Flux invalide. Lut : {0}, attendu : {1}", n, l));
                return enc.GetString(obuf, 0, n);
            }
        }
    }
}
