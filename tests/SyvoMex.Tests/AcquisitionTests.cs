/*
 * Checks the keogram kept by LatestImageDistributer. Slices of RGB bytes are added with their
 * capture times, and CreateImage returns a MagickImage whose pixels are read back as RGB bytes to
 * find where each slice landed. Each test builds solid-colour slices with Slice and reads single
 * pixels with Rgb and PixelAt. The three cases cover placement by period, the rolling drop of old
 * slices, and a round trip through the recovery entity (as XML) and the image (as PNG) before more
 * slices are added.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SyvoMex.Common.Infrastructure.Entities;
using ImageMagick;
using SyvoMex.Modules.Main.Model;
using Xunit;

namespace SyvoMex.Tests
{
    /// <summary>
    /// The latest-image keogram: one slice per period, kept over a rolling number of hours. (The acquisition
    /// controller, the exposure calculator and the frame stacker need a SettingsEntity and do not run here.)
    /// </summary>
    public class AcquisitionTests
    {
        /// <summary>
        /// Tiny slices keep the expected images small: a vertical keogram of 30 periods is only 60
        /// by 3 pixels.
        /// </summary>
        private const int SliceWidth = 2;
        private const int SliceHeight = 3;

        private static byte[] Slice(byte r, byte g, byte b)
        {
            // Interleaved RGB uses 3 bytes per pixel, so 2 × 3 pixels give 18 bytes, and the loop
            // fills every triple with the same colour.
            var slice = new byte[SliceWidth * SliceHeight * 3];
            for (var i = 0; i < slice.Length; i += 3)
            {
                slice[i] = r;
                slice[i + 1] = g;
                slice[i + 2] = b;
            }
            return slice;
        }

        private static byte[] Rgb(MagickImage image) => image.ToByteArray(MagickFormat.Rgb);

        /// <summary>
        /// Pixel (x, y) starts at byte (y × width + x) × 3 in a row-major RGB buffer; for width 60,
        /// pixel (8, 0) starts at byte 24.
        /// </summary>
        private static byte[] PixelAt(byte[] rgb, int width, int x, int y) => rgb.Skip((y * width + x) * 3).Take(3).ToArray();

        [Fact]
        public void KeogramPlacesEachSliceByItsTime()
        {
            var start = new DateTime(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
            // One hour of 2-minute periods gives 30 slices, so the image is 30 × 2 pixels wide and
            // one slice tall.
            var keogram = new LatestImageDistributer.Keogram(true, SliceWidth, SliceHeight, 2, 1, start); // 30 slices of 2 minutes

            // At 30 seconds in, the slice falls in period 0, columns 0–1. At 9 minutes in, it
            // falls in period 4 (9 / 2 rounded down), columns 8–9.
            keogram.AddSlice(Slice(255, 0, 0), SliceWidth, SliceHeight, start.AddSeconds(30));
            keogram.AddSlice(Slice(0, 0, 255), SliceWidth, SliceHeight, start.AddMinutes(9)); // period 4

            using var image = keogram.CreateImage(false, 8);
            Assert.Equal(30 * SliceWidth, (int)image.Width);
            Assert.Equal(SliceHeight, (int)image.Height);
            var rgb = Rgb(image);
            Assert.Equal(new byte[] { 255, 0, 0 }, PixelAt(rgb, (int)image.Width, 1, 2));
            // Column 2 belongs to period 1, which got no slice and stays black.
            Assert.Equal(new byte[] { 0, 0, 0 }, PixelAt(rgb, (int)image.Width, 2, 0));
            Assert.Equal(new byte[] { 0, 0, 255 }, PixelAt(rgb, (int)image.Width, 4 * SliceWidth, 0));
        }

        [Fact]
        public void KeogramDropsTheOldestSlicesOnceTheHoursArePassed()
        {
            var start = new DateTime(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
            // Slices here are passed 3 wide and 2 tall and stack downward, one 1-minute period per
            // pair of rows over one hour: 60 periods, 120 rows.
            var keogram = new LatestImageDistributer.Keogram(false, SliceHeight, SliceWidth, 1, 1, start); // horizontal: 60 rows of slices

            keogram.AddSlice(Slice(255, 0, 0), SliceHeight, SliceWidth, start);
            keogram.AddSlice(Slice(0, 255, 0), SliceHeight, SliceWidth, start.AddMinutes(40));
            // 70 minutes is period 70 and the last period held is 59, so the keogram shifts by 70
            // − 59 = 11 periods and period 0 falls out.
            keogram.AddSlice(Slice(0, 0, 255), SliceHeight, SliceWidth, start.AddMinutes(70)); // 11 periods past the end

            using var image = keogram.CreateImage(false, 8);
            var rgb = Rgb(image);
            int width = (int)image.Width;
            Assert.Equal(SliceHeight, width);
            Assert.Equal(new byte[] { 0, 0, 255 }, PixelAt(rgb, width, 0, 59 * SliceWidth));      // newest slice last
            // The 40-minute slice moves from period 40 to period 29, which starts at row 58.
            Assert.Equal(new byte[] { 0, 255, 0 }, PixelAt(rgb, width, 0, (40 - 11) * SliceWidth)); // moved up by 11 periods
            // Only the red slice has 255 in its red channel (the bytes at indexes divisible by 3),
            // so finding no such byte means that slice was dropped.
            Assert.DoesNotContain(rgb.Select((v, i) => (v, i)), p => p.i % 3 == 0 && p.v == 255);  // the first slice is gone
        }

        [Fact]
        public void KeogramCarriesOnFromItsRecoveryData()
        {
            var start = new DateTime(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
            // One-minute periods over one hour give 60 slices; the red one at 5 minutes lands in
            // columns 10–11.
            var keogram = new LatestImageDistributer.Keogram(true, SliceWidth, SliceHeight, 1, 1, start);
            keogram.AddSlice(Slice(255, 0, 0), SliceWidth, SliceHeight, start.AddMinutes(5));

            // saved as the program saves it: layout as XML, pixels as PNG
            var serializer = new XmlSerializer(typeof(List<KeogramRecoveryEntity>));
            var xml = new MemoryStream();
            serializer.Serialize(xml, new List<KeogramRecoveryEntity> { keogram.ToRecoveryEntity("keogram.png") });
            byte[] png;
            // PNG is lossless, so the pixels read back match those written.
            using (var image = keogram.CreateImage(false, 0))
                png = image.ToByteArray(MagickFormat.Png);

            // After writing, the stream sits at its end; without rewinding it, Deserialize would
            // have nothing to read.
            xml.Position = 0;
            var entity = ((List<KeogramRecoveryEntity>)serializer.Deserialize(xml)).Single();
            LatestImageDistributer.Keogram recovered;
            using (var image = new MagickImage(png))
                recovered = LatestImageDistributer.Keogram.FromRecoveryEntity(entity, image);
            recovered.AddSlice(Slice(0, 0, 255), SliceWidth, SliceHeight, start.AddMinutes(10));

            using var result = recovered.CreateImage(false, 0);
            var rgb = Rgb(result);
            Assert.Equal(60 * SliceWidth, (int)result.Width);
            Assert.Equal(new byte[] { 255, 0, 0 }, PixelAt(rgb, (int)result.Width, 5 * SliceWidth, 0));
            // The blue slice at 10 minutes lands at column 20 beside the restored red one at
            // column 10, so placement still counts from the original start.
            Assert.Equal(new byte[] { 0, 0, 255 }, PixelAt(rgb, (int)result.Width, 10 * SliceWidth, 1));
        }
    }
}
