/*
 * Checks the rules of the shared entity types mostly in memory. Reflection compares
 * ObservingConditionsEntity's properties with its FITS keyword map, and the tests sort with
 * DuplicateKeyComparer and HoughLineEntity's ordering, read time stamps from file names, and
 * sanitise settings. Only the time-stamp test touches disk, in its own temporary folder. The tests
 * share nothing but the static list of image keywords.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SyvoMex.Common.Infrastructure;
using SyvoMex.Common.Infrastructure.Entities;
using Xunit;

namespace SyvoMex.Tests
{
    /// <summary>
    /// The rules carried by the shared types of SyvoMex.Common.Infrastructure that the other projects rest on: the FITS keyword map
    /// of the observing conditions, the weather view's value list, the duplicate-key sort of the folder
    /// management, the strongest-first order of Hough lines, the file-name time stamps and the FTP data
    /// that the settings export removes.
    /// (MeteorCandidateEntity takes System.Windows.Point, so its merging cannot run here.)
    /// </summary>
    public class SharedTypesTests
    {
        // Keywords FitsService writes for the image itself; the observing conditions must not reuse them.
        private static readonly string[] ImageFitsKeywords =
        {
            "SIMPLE", "BITPIX", "NAXIS", "NAXIS1", "NAXIS2", "BZERO", "BSCALE", "CAMERA", "CREATOR", "DATE-LOC", "DATE-OBS", "DEC",
            "DET-TEMP", "EXPTIME", "FILTER", "GAIN", "IMAGEMRK", "MAXEXP", "OBJECT", "OBSERVER", "RA", "SENSTYPE", "SITELAT",
            "SITELONG", "TELESCOP", "XPIXSZ", "YPIXSZ"
        };

        [Fact]
        public void ObservingConditionsFitsKeywordMapCoversEveryPropertyWithValidUniqueKeywords()
        {
            // Maps property names to FITS keywords. The map must hold exactly one entry for each
            // public property, no more and no fewer.
            var map = ObservingConditionsEntity.GetPropertyNameFitsHeaderKeywordDictionary();
            var propertyNames = typeof(ObservingConditionsEntity).GetProperties().Select(p => p.Name).ToList();

            Assert.Equal(propertyNames.OrderBy(n => n), map.Keys.OrderBy(n => n));
            // A FITS keyword is at most eight characters of upper-case letters, digits, hyphen or
            // underscore.
            Assert.All(map.Values, keyword => Assert.Matches(new Regex("^[A-Z0-9_-]{1,8}$"), keyword));
            // Equal counts mean no two properties share a keyword, so no card can overwrite
            // another.
            Assert.Equal(map.Count, map.Values.Distinct().Count());
            // No condition keyword may clash with a card written for the image itself.
            Assert.Empty(map.Values.Intersect(ImageFitsKeywords));
        }

        [Fact]
        public void ObservingConditionsStringDictionaryListsOnlySetValues()
        {
            var conditions = new ObservingConditionsEntity(new DateTime(2024, 3, 20, 3, 5, 0), null, "OpenWeatherMap 2.5", "clear sky",
                10, -2.5, 81, 1013, null, null, null, null, null, 1.5, 270, null, 3.2);

            // Only set values become entries. Of the 17 constructor arguments, seven are null,
            // which leaves the ten keys below.
            var dictionary = conditions.ToStringDictionary();

            // Assert.Equal on the keys also checks their order, so the dictionary must list them
            // in this sequence.
            Assert.Equal(new[] { "CreationDateTime", "Description", "Weather", "CloudCover", "DewPoint", "Humidity", "Pressure", "Temperature", "WindDirection", "WindSpeed" },
                dictionary.Keys);
            Assert.Equal("clear sky", dictionary["Weather"]);
            // 1013d.ToString() uses the current culture, so the comparison holds on any machine as
            // long as the dictionary formats numbers the same way.
            Assert.Equal(1013d.ToString(), dictionary["Pressure"]);
            Assert.DoesNotContain("WindGust", dictionary.Keys);
        }

        [Fact]
        public void DuplicateKeyComparerKeepsFilesWithTheSameTimeSortedByTime()
        {
            var time = new DateTime(2024, 1, 2, 3, 4, 5);
            // A SortedList with the default comparer throws ArgumentException on a second equal
            // key; with this comparer, both entries for the same time are kept.
            var files = new SortedList<DateTime, string>(new DuplicateKeyComparer<DateTime>())
            {
                { time.AddMinutes(1), "later" },
                { time, "first" },
                { time, "second" },
                { time.AddMinutes(-1), "earlier" }
            };

            Assert.Equal(4, files.Count);
            Assert.Equal("earlier", files.Values.First());
            // The two entries with equal times are sorted by value before comparing, because the
            // test does not fix their order relative to each other.
            Assert.Equal(new[] { "first", "second" }, files.Values.Skip(1).Take(2).OrderBy(v => v));
            Assert.Equal("later", files.Values.Last());
        }

        [Fact]
        public void HoughLinesSortStrongestFirstAndEmptySlotsLast()
        {
            var lines = new[]
            {
                new HoughLineEntity(),
                new HoughLineEntity { PointCount = 5, Angle = 1 },
                new HoughLineEntity { PointCount = 12, Angle = 2 },
                new HoughLineEntity { PointCount = 7, Angle = 3 }
            };

            // The unset line has PointCount -1 and must sort after every real line, while real
            // lines sort by descending point count.
            Array.Sort(lines);

            Assert.Equal(new[] { 12, 7, 5, -1 }, lines.Select(l => l.PointCount));
        }

        [Fact]
        public void FileTimeStampIsReadFromTheNameElseFromTheLastWriteTime()
        {
            var folder = Path.Combine(Path.GetTempPath(), "SharedTypesTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The stamp format is yyyy-MM-ddTHH-mm-ss-fffZ, which here must give 2024-01-02
                // 03:04:05.678.
                var stamped = new FileInfo(Path.Combine(folder, "Image_2024-01-02T03-04-05-678Z.fits"));
                File.WriteAllText(stamped.FullName, "x");
                var unstamped = new FileInfo(Path.Combine(folder, "Image.fits"));
                File.WriteAllText(unstamped.FullName, "x");
                var lastWrite = new DateTime(2023, 5, 6, 7, 8, 9, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(unstamped.FullName, lastWrite);

                // DateTime equality ignores Kind, so the expected value needs no Utc kind to
                // match.
                Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, 678), stamped.GetUtcDateTimeFromFileInfo());
                // With no stamp in the name, the last write time in UTC is used.
                Assert.Equal(lastWrite, unstamped.GetUtcDateTimeFromFileInfo());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SanitisedLatestImageSettingsKeepNoFtpServerUserOrPassword()
        {
            var settings = new LatestImageSettingsEntity();
            settings.FtpSettingsEntity.FtpServer = "ftp.example.org";
            settings.FtpSettingsEntity.FtpUserName = "allsky";
            // The encrypted password as read from a settings file (its setter needs Windows DPAPI).
            typeof(FtpSettingsEntity).GetField("ftpAccess", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings.FtpSettingsEntity, "AQAAANCMnd8BFdERjHoAwE");

            settings.SanitiseSettings();

            Assert.Equal("Sanitised", settings.FtpSettingsEntity.FtpServer);
            Assert.Equal("Sanitised", settings.FtpSettingsEntity.FtpUserName);
            // The server and user name become "Sanitised", but the password is cleared to an empty
            // string.
            Assert.Equal(string.Empty, settings.FtpSettingsEntity.FtpAccess);
        }
    }
}
