// Stands in for the nom.tam.fits FITS library (C# port, not served by any registry): FITS headers and their cards,
// primary image HDUs with 8/16/32/64-bit integer and 32/64-bit float pixels, reading them from and writing them to streams.
// Keywords longer than 8 characters are written and read as HIERARCH cards.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using nom.tam.util;

namespace nom.tam.fits
{
    /// <summary>Raised for data that is not a readable FITS file.</summary>
    public class FitsException : Exception
    {
        public FitsException(string message) : base(message)
        {
        }
    }

    /// <summary>One 80-character header record: keyword, value text (strings unquoted) and comment.</summary>
    public class HeaderCard
    {
        public HeaderCard(string key, string value, string comment, bool isString)
        {
            Key = key;
            Value = value;
            Comment = comment;
            IsStringValue = isString;
        }

        public string Key { get; }
        public string Value { get; }
        public string Comment { get; }
        public bool IsStringValue { get; }

        public override string ToString()
        {
            var text = new StringBuilder(Key.Length > 8 ? "HIERARCH " + Key + " " : Key.PadRight(8));
            if (Value != null)
            {
                text.Append("= ");
                text.Append(IsStringValue ? ("'" + Value.Replace("'", "''").PadRight(8) + "'").PadRight(20) : Value.PadLeft(20));
                if (!string.IsNullOrEmpty(Comment))
                {
                    text.Append(" / ").Append(Comment);
                }
            }
            else if (!string.IsNullOrEmpty(Comment))
            {
                text.Append(Comment);
            }
            var card = text.ToString();
            return card.Length > 80 ? card.Substring(0, 80) : card.PadRight(80);
        }

        internal static HeaderCard Parse(string card)
        {
            var equals = card.StartsWith("HIERARCH ") ? card.IndexOf('=') : -1;
            var key = equals > 0 ? card.Substring(9, equals - 9).Trim() : card.Substring(0, 8).Trim();
            if (equals < 0 && (card.Length < 10 || card.Substring(8, 2) != "= "))
            {
                return new HeaderCard(key, null, card.Substring(8).Trim(), false);
            }
            var rest = card.Substring(equals > 0 ? equals + 1 : 10);
            var trimmed = rest.TrimStart();
            if (trimmed.StartsWith("'"))
            {
                var value = new StringBuilder();
                var i = 1;
                for (; i < trimmed.Length; i++)
                {
                    if (trimmed[i] == '\'')
                    {
                        if (i + 1 < trimmed.Length && trimmed[i + 1] == '\'')
                        {
                            value.Append('\'');
                            i++;
                            continue;
                        }
                        break;
                    }
                    value.Append(trimmed[i]);
                }
                var after = i + 1 < trimmed.Length ? trimmed.Substring(i + 1) : string.Empty;
                var slash = after.IndexOf('/');
                return new HeaderCard(key, value.ToString().TrimEnd(), slash >= 0 ? after.Substring(slash + 1).Trim() : null, true);
            }
            var comment = rest.IndexOf('/');
            return new HeaderCard(key, (comment >= 0 ? rest.Substring(0, comment) : rest).Trim(),
                comment >= 0 ? rest.Substring(comment + 1).Trim() : null, false);
        }
    }

    /// <summary>The ordered cards of one HDU. Enumerating it gives a DictionaryEntry (key, HeaderCard) per card.</summary>
    public class Header : IEnumerable
    {
        private readonly List<HeaderCard> _cards = new List<HeaderCard>();

        public void AddValue(string key, string value, string comment) => AddCard(new HeaderCard(key, value, comment, true));

        public void AddValue(string key, int value, string comment) => AddValue(key, (long)value, comment);

        public void AddValue(string key, long value, string comment) =>
            AddCard(new HeaderCard(key, value.ToString(CultureInfo.InvariantCulture), comment, false));

        public void AddValue(string key, bool value, string comment) => AddCard(new HeaderCard(key, value ? "T" : "F", comment, false));

        public void AddValue(string key, double value, string comment)
        {
            var text = value.ToString("R", CultureInfo.InvariantCulture);
            if (text.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0)
            {
                text += ".0";
            }
            AddCard(new HeaderCard(key, text, comment, false));
        }

        /// <summary>Adds the card, or replaces the card with the same keyword in its place.</summary>
        public void AddCard(HeaderCard card)
        {
            var index = card.Key == "COMMENT" || card.Key == "HISTORY" || card.Key.Length == 0 ? -1 : _cards.FindIndex(c => c.Key == card.Key);
            if (index >= 0)
            {
                _cards[index] = card;
            }
            else
            {
                _cards.Add(card);
            }
        }

        public HeaderCard FindCard(string key) => _cards.FirstOrDefault(c => c.Key == key);

        public void RemoveCard(string key) => _cards.RemoveAll(c => c.Key == key);

        public string GetStringValue(string key) => FindCard(key)?.Value;

        public int GetIntValue(string key) => GetIntValue(key, 0);

        public int GetIntValue(string key, int dft) => (int)GetLongValue(key, dft);

        public long GetLongValue(string key, long dft)
        {
            var value = FindCard(key)?.Value;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }
            return TryParseDouble(value, out var real) ? (long)real : dft;
        }

        public double GetDoubleValue(string key) => GetDoubleValue(key, 0.0);

        public double GetDoubleValue(string key, double dft) => TryParseDouble(FindCard(key)?.Value, out var result) ? result : dft;

        public float GetFloatValue(string key) => GetFloatValue(key, 0f);

        public float GetFloatValue(string key, float dft) => (float)GetDoubleValue(key, dft);

        public IEnumerator GetEnumerator() => _cards.Select(c => new DictionaryEntry(c.Key, c)).GetEnumerator();

        private static bool TryParseDouble(string value, out double result)
        {
            // FITS allows D as exponent letter
            return double.TryParse(value?.Replace('D', 'E'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>Puts the structural keywords of an image with the given BITPIX and axes (fastest first) at the top.</summary>
        internal void SetImageKeywords(bool primary, int bitpix, int[] axes)
        {
            foreach (var key in new[] { "SIMPLE", "XTENSION", "BITPIX", "NAXIS", "PCOUNT", "GCOUNT", "EXTEND" }
                         .Concat(Enumerable.Range(1, 999).Select(i => "NAXIS" + i).TakeWhile(k => FindCard(k) != null || k == "NAXIS1")))
            {
                RemoveCard(key);
            }
            var top = new List<HeaderCard>
            {
                primary ? new HeaderCard("SIMPLE", "T", "Standard FITS format", false) : new HeaderCard("XTENSION", "IMAGE", "Image extension", true),
                new HeaderCard("BITPIX", bitpix.ToString(CultureInfo.InvariantCulture), "Bits per data value", false),
                new HeaderCard("NAXIS", axes.Length.ToString(CultureInfo.InvariantCulture), "Number of axes", false)
            };
            top.AddRange(axes.Select((n, i) => new HeaderCard("NAXIS" + (i + 1), n.ToString(CultureInfo.InvariantCulture), "Axis length", false)));
            if (!primary)
            {
                top.Add(new HeaderCard("PCOUNT", "0", null, false));
                top.Add(new HeaderCard("GCOUNT", "1", null, false));
            }
            _cards.InsertRange(0, top);
        }

        internal void Write(Stream stream)
        {
            var text = new StringBuilder();
            foreach (var card in _cards.Where(c => c.Key != "END"))
            {
                text.Append(card);
            }
            text.Append("END".PadRight(80));
            var bytes = Encoding.ASCII.GetBytes(text.ToString());
            stream.Write(bytes, 0, bytes.Length);
            Fits.Pad(stream, bytes.Length, (byte)' ');
        }

        /// <summary>Reads 2880-byte blocks of cards up to END; null at the end of the stream.</summary>
        internal static Header Read(Stream stream)
        {
            var header = new Header();
            var block = new byte[Fits.BlockSize];
            while (true)
            {
                var read = Fits.ReadFully(stream, block);
                if (read == 0 && header._cards.Count == 0)
                {
                    return null;
                }
                if (read < block.Length)
                {
                    throw new FitsException("Truncated FITS header");
                }
                var text = Encoding.ASCII.GetString(block);
                for (var i = 0; i < Fits.BlockSize; i += 80)
                {
                    var card = text.Substring(i, 80);
                    if (card.StartsWith("END") && card.Substring(3).Trim().Length == 0)
                    {
                        return header;
                    }
                    if (card.Trim().Length > 0)
                    {
                        header._cards.Add(HeaderCard.Parse(card));
                    }
                }
                if (header._cards.Count == 0 || (header._cards[0].Key != "SIMPLE" && header._cards[0].Key != "XTENSION"))
                {
                    throw new FitsException("Not a FITS header");
                }
            }
        }
    }

    /// <summary>The data part of an HDU.</summary>
    public abstract class Data
    {
        /// <summary>The pixels as nested arrays: slowest axis outermost, the innermost array holds one row.</summary>
        public abstract object DataArray { get; }
    }

    public class ImageData : Data
    {
        private readonly Array _array;

        public ImageData(Array array)
        {
            _array = array;
        }

        public override object DataArray => _array;

        internal Type ElementType
        {
            get
            {
                var type = _array.GetType();
                while (type.GetElementType().IsArray)
                {
                    type = type.GetElementType();
                }
                return type.GetElementType();
            }
        }

        /// <summary>Axis lengths, fastest (row length) first.</summary>
        internal int[] Axes
        {
            get
            {
                var axes = new List<int>();
                Array level = _array;
                while (level != null)
                {
                    axes.Insert(0, level.Length);
                    level = level.Length > 0 ? level.GetValue(0) as Array : null;
                }
                return axes.ToArray();
            }
        }

        internal static int BitPix(Type elementType)
        {
            if (elementType == typeof(byte)) return 8;
            if (elementType == typeof(short)) return 16;
            if (elementType == typeof(int)) return 32;
            if (elementType == typeof(long)) return 64;
            if (elementType == typeof(float)) return -32;
            if (elementType == typeof(double)) return -64;
            throw new FitsException("No FITS pixel type for " + elementType);
        }

        private static Type ElementTypeOf(int bitpix)
        {
            switch (bitpix)
            {
                case 8: return typeof(byte);
                case 16: return typeof(short);
                case 32: return typeof(int);
                case 64: return typeof(long);
                case -32: return typeof(float);
                case -64: return typeof(double);
                default: throw new FitsException("Invalid BITPIX " + bitpix);
            }
        }

        internal void Write(Stream stream)
        {
            var size = Math.Abs(BitPix(ElementType)) / 8;
            long written = 0;
            var buffer = new byte[8];
            void WriteLevel(Array level)
            {
                if (level is byte[] bytes)
                {
                    stream.Write(bytes, 0, bytes.Length);
                    written += bytes.Length;
                    return;
                }
                if (level is short[] shorts)
                {
                    var row = new byte[shorts.Length * 2];
                    for (var i = 0; i < shorts.Length; i++)
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(row.AsSpan(i * 2), shorts[i]);
                    }
                    stream.Write(row, 0, row.Length);
                    written += row.Length;
                    return;
                }
                foreach (var item in level)
                {
                    if (item is Array inner)
                    {
                        WriteLevel(inner);
                        continue;
                    }
                    switch (item)
                    {
                        case byte b: buffer[0] = b; break;
                        case short s: System.Buffers.Binary.BinaryPrimitives.WriteInt16BigEndian(buffer, s); break;
                        case int i: System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer, i); break;
                        case long l: System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(buffer, l); break;
                        case float f: System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(buffer, f); break;
                        case double d: System.Buffers.Binary.BinaryPrimitives.WriteDoubleBigEndian(buffer, d); break;
                    }
                    stream.Write(buffer, 0, size);
                    written += size;
                }
            }
            WriteLevel(_array);
            Fits.Pad(stream, written, 0);
        }

        internal static ImageData Read(Stream stream, int bitpix, int[] axes)
        {
            var elementType = ElementTypeOf(bitpix);
            var size = Math.Abs(bitpix) / 8;
            long total = axes.Aggregate(1L, (a, n) => a * n) * size;
            var bytes = new byte[total];
            if (Fits.ReadFully(stream, bytes) < total)
            {
                throw new FitsException("Truncated FITS data");
            }
            Fits.Skip(stream, total);
            var offset = 0L;

            Array Build(int axis)
            {
                if (axis == 0)
                {
                    var row = Array.CreateInstance(elementType, axes[0]);
                    var span = bytes.AsSpan();
                    for (var i = 0; i < axes[0]; i++, offset += size)
                    {
                        var cell = span.Slice((int)offset, size);
                        switch (bitpix)
                        {
                            case 8: ((byte[])row)[i] = cell[0]; break;
                            case 16: ((short[])row)[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(cell); break;
                            case 32: ((int[])row)[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(cell); break;
                            case 64: ((long[])row)[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(cell); break;
                            case -32: ((float[])row)[i] = System.Buffers.Binary.BinaryPrimitives.ReadSingleBigEndian(cell); break;
                            case -64: ((double[])row)[i] = System.Buffers.Binary.BinaryPrimitives.ReadDoubleBigEndian(cell); break;
                        }
                    }
                    return row;
                }
                var first = Build(axis - 1);
                var level = Array.CreateInstance(first.GetType(), axes[axis]);
                level.SetValue(first, 0);
                for (var i = 1; i < axes[axis]; i++)
                {
                    level.SetValue(Build(axis - 1), i);
                }
                return level;
            }

            return new ImageData(axes.Length == 0 || total == 0 ? Array.CreateInstance(elementType, 0) : Build(axes.Length - 1));
        }
    }

    /// <summary>A header with its data unit.</summary>
    public abstract class BasicHDU
    {
        protected BasicHDU(Header header, Data data)
        {
            Header = header;
            Data = data;
        }

        public Header Header { get; }
        public Data Data { get; }
    }

    public class ImageHDU : BasicHDU
    {
        public ImageHDU(Header header, Data data) : base(header, data)
        {
        }
    }

    public static class FitsFactory
    {
        /// <summary>Makes an image HDU; the structural keywords of the header are set from the data.</summary>
        public static BasicHDU HDUFactory(Header header, Data data)
        {
            if (data is ImageData image)
            {
                header.SetImageKeywords(true, ImageData.BitPix(image.ElementType), image.Axes);
            }
            return new ImageHDU(header, data);
        }
    }

    /// <summary>A FITS file: a sequence of HDUs, read one by one from a stream or collected and written out.</summary>
    public class Fits
    {
        internal const int BlockSize = 2880;
        private readonly List<BasicHDU> _hdus = new List<BasicHDU>();
        private readonly Stream _stream;

        public Fits()
        {
        }

        public Fits(Stream stream)
        {
            _stream = stream;
        }

        public void AddHDU(BasicHDU hdu) => _hdus.Add(hdu);

        /// <summary>Reads the next HDU from the stream; null when there is none left.</summary>
        public BasicHDU ReadHDU()
        {
            if (_stream == null)
            {
                return null;
            }
            var header = Header.Read(_stream);
            if (header == null)
            {
                return null;
            }
            // This stub reads every HDU as an image, sized from NAXIS, the NAXISn values and
            // BITPIX alone. The library also reads ASCII and binary table extensions as their own
            // HDU types. As the FITS standard asks, it also counts PCOUNT and GCOUNT into the data
            // size. For an image extension PCOUNT is 0 and GCOUNT is 1, so the two sizes agree
            // there.
            var axes = Enumerable.Range(1, header.GetIntValue("NAXIS")).Select(i => header.GetIntValue("NAXIS" + i)).ToArray();
            var hdu = new ImageHDU(header, ImageData.Read(_stream, header.GetIntValue("BITPIX"), axes));
            _hdus.Add(hdu);
            return hdu;
        }

        public void Write(Stream stream)
        {
            for (var i = 0; i < _hdus.Count; i++)
            {
                var hdu = _hdus[i];
                if (i > 0 && hdu.Data is ImageData image)
                {
                    hdu.Header.SetImageKeywords(false, ImageData.BitPix(image.ElementType), image.Axes);
                }
                hdu.Header.Write(stream);
                ((ImageData)hdu.Data).Write(stream);
            }
            stream.Flush();
        }

        internal static void Pad(Stream stream, long written, byte fill)
        {
            var rest = (int)((BlockSize - written % BlockSize) % BlockSize);
            if (rest > 0)
            {
                var padding = new byte[rest];
                if (fill != 0)
                {
                    Array.Fill(padding, fill);
                }
                stream.Write(padding, 0, rest);
            }
        }

        internal static void Skip(Stream stream, long read)
        {
            var rest = (int)((BlockSize - read % BlockSize) % BlockSize);
            ReadFully(stream, new byte[rest]);
        }

        internal static int ReadFully(Stream stream, byte[] buffer)
        {
            var total = 0;
            while (total < buffer.Length)
            {
                var read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }
    }
}

namespace nom.tam.util
{
    /// <summary>A buffered stream over another stream; flushes into it when written out or disposed.</summary>
    public class BufferedDataStream : Stream
    {
        private readonly BufferedStream _buffered;

        public BufferedDataStream(Stream stream)
        {
            _buffered = new BufferedStream(stream, 32768);
        }

        public override bool CanRead => _buffered.CanRead;
        public override bool CanSeek => _buffered.CanSeek;
        public override bool CanWrite => _buffered.CanWrite;
        public override long Length => _buffered.Length;
        public override long Position { get => _buffered.Position; set => _buffered.Position = value; }
        public override void Flush() => _buffered.Flush();
        public override int Read(byte[] buffer, int offset, int count) => _buffered.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => _buffered.Seek(offset, origin);
        public override void SetLength(long value) => _buffered.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => _buffered.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _buffered.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
