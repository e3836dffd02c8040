/*
 * Exercises the shared services against real files, local servers and reflection, then checks
 * their results against expected values. Each test runs on a fresh instance, because xUnit creates
 * one per test, so each gets its own temporary folder, made in the constructor and deleted in
 * Dispose. The FITS tests read what FitsService wrote with the nom.tam.fits reader. The FTP and
 * weather tests start a local server on a port found free just before the call. The trigger test
 * builds TriggerService without its constructor and calls its private evaluation method through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using SyvoMex.Common.External;
using SyvoMex.Common.Infrastructure.Entities;
using SyvoMex.Common.Infrastructure.Events;
using SyvoMex.Common.Infrastructure.Interfaces;
using SyvoMex.Modules.SharedServices.Models;
using SyvoMex.Modules.SharedServices.Services;
using Xunit;

namespace SyvoMex.Tests
{
    /// <summary>
    /// The shared services (SyvoMex.Modules.SharedServices) that run without WPF and SettingsEntity: FITS files, FTP upload,
    /// OpenWeatherMap, sun/moon/planet positions and trigger evaluation.
    /// </summary>
    public class SharedServicesTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format (32 hex digits, no hyphens) gives every test instance its own
        /// folder, so tests running side by side never share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "SharedServicesTests_" + Guid.NewGuid().ToString("N"));

        public SharedServicesTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed so that a folder that cannot be deleted does not fail a
            // test that has passed; the folder then stays in the temp directory.
            try { Directory.Delete(_folder, true); } catch (Exception) { }
        }

        // ----- FitsService -----

        private static ImageEntity CreateTestImage(int width, int height)
        {
            // Spreads pixels over the whole 16-bit range with i*977 mod 65536. For example, pixel
            // 67 gives 65459 and pixel 68 gives 66436-65536=900, so values fall on both sides of
            // the BZERO offset of 32768.
            var pixels = Enumerable.Range(0, width * height).Select(i => (i * 977) % 65536).ToArray();
            // Positional values in the entity's constructor order. The later assertions rely on
            // 1.5 coming back as the temperature (AMBTEMP), 81 as humidity, "clear sky" as
            // weather, and the nulls, such as sky quality, staying unset.
            var observingConditions = new ObservingConditionsEntity(new DateTime(2024, 3, 20, 3, 5, 0), null, "OpenWeatherMap 2.5", "clear sky",
                10, -2.5, 81, 1013, null, null, null, null, null, 1.5, 270, null, 3.2);
            // "MARKER" is read back as IMAGEMRK. In the extra dictionary, CloudBase and
            // CloudBaseAlt share their first eight letters, the length limit of a FITS keyword, so
            // the save must not merge them into one card.
            return new ImageEntity(pixels, 16, width, height, 3.75f, 2.9f, "TestCam", CameraSensorType.Monochrome, 12.5, true,
                "Sky", "SyvoMex", "All Sky Camera", "None", "Observer", "2024-03-20T03:06:00", "2024-03-20T04:06:00", 48.5, 11.25,
                null, null, 120, -10.5, null, 123.4, 45.6, observingConditions, "MARKER", null,
                new Dictionary<string, string> { { "SITENAME", "Home" }, { "CloudBase", "1200" }, { "CloudBaseAlt", "2400" } });
        }

        [Fact]
        public async Task FitsFileIsWrittenWithStandardHeaderCardsAndPixelValues()
        {
            var fitsService = new FitsService(new EventAggregator(), new AstroCalcService(), null);
            var original = CreateTestImage(40, 30);
            var fileName = Path.Combine(_folder, "written.fits");

            await fitsService.CreateAndSaveFitsFile(original, fileName, false, true, 2);

            // The file is read with the nom.tam.fits library rather than FitsService's own loader,
            // so this check does not depend on the code under test reading its own output.
            using (var stream = File.OpenRead(fileName))
            {
                var hdu = new nom.tam.fits.Fits(stream).ReadHDU();
                var header = hdu.Header;
                Assert.Equal("T", header.GetStringValue("SIMPLE"));
                // A missing XTENSION card means the image sits in the primary HDU, which must
                // start with SIMPLE = T.
                Assert.Null(header.GetStringValue("XTENSION"));
                Assert.Equal("MARKER", header.GetStringValue("IMAGEMRK"));
                Assert.Equal(16, header.GetIntValue("BITPIX"));
                // FITS keeps 16-bit unsigned data as signed shorts with BZERO 32768 (physical =
                // stored + 32768). For example, pixel 65459 is stored as 32691 and pixel 0 as
                // -32768.
                Assert.Equal(32768, header.GetIntValue("BZERO"));
                Assert.Equal(12.5, header.GetDoubleValue("EXPTIME"));
                Assert.Equal("2024-03-20T03:06:00", header.GetStringValue("DATE-OBS"));
                Assert.Equal(48.5, header.GetDoubleValue("SITELAT"));
                Assert.Equal(1.5, header.GetDoubleValue("AMBTEMP"));
                // Sky quality was null in the entity, so no SKYQUAL card may be written; the
                // reader returns null for an absent card.
                Assert.Null(header.GetStringValue("SKYQUAL"));
                Assert.Equal("Home", header.GetStringValue("SITENAME"));
                // Extracted values whose names share their first 8 letters keep their own cards
                Assert.Equal("1200", header.GetStringValue("CloudBase"));
                Assert.Equal("2400", header.GetStringValue("CloudBaseAlt"));

                // For a 2-D image, DataArray is an array of rows, each holding width values.
                // Flattening the rows in order gives the same row-major order as ImageData, and
                // adding BZERO undoes the offset.
                var rows = (Array)hdu.Data.DataArray;
                var pixels = rows.Cast<Array>().SelectMany(row => row.Cast<object>()).Select(v => Convert.ToInt32(v) + 32768).ToArray();
                Assert.Equal(original.ImageData, pixels);
            }
        }

        [Fact]
        public async Task TwelveBitImageSavedAgainWithItsLoadedHeaderKeepsItsPixels()
        {
            var fitsService = new FitsService(new EventAggregator(), new AstroCalcService(), null);
            // Six 12-bit values covering the ends of the range, 0 and 4095, and points between
            // them.
            var pixels = new[] { 0, 4095, 1954, 100, 2048, 3000 };
            var capturedFile = Path.Combine(_folder, "captured.fits");
            await fitsService.CreateAndSaveFitsFile(new ImageEntity(pixels, 12, 3, 2, 3.75f, 3.75f, "TestCam", CameraSensorType.Monochrome,
                1, null, null, null, null, null, null, "2024-03-20T03:06:00", "2024-03-20T04:06:00", 48.5, 11.25, null, null, null, null),
                capturedFile, false, false, 1);
            // The header of the first save is kept to stand in for what loading that file would
            // attach to the image.
            nom.tam.fits.Header capturedHeader;
            using (var stream = File.OpenRead(capturedFile))
            {
                capturedHeader = new nom.tam.fits.Fits(stream).ReadHDU().Header;
            }

            // LoadFitsFile takes the bit depth from BITPIX (16) and keeps the file's header (BZERO 2048)
            var loaded = new ImageEntity(pixels, capturedHeader.GetIntValue("BITPIX"), 3, 2, 3.75f, 3.75f, "TestCam", CameraSensorType.Monochrome,
                1, null, null, null, null, null, null, "2024-03-20T03:06:00", "2024-03-20T04:06:00", 48.5, 11.25, null, null, null, null, capturedHeader);
            var savedAgainFile = Path.Combine(_folder, "saved-again.fits");
            // The second save gets a 16-bit image that carries a header whose BZERO is 2048, the
            // offset used for the 12-bit data. The stored values and the written BZERO must still
            // agree, e.g. pixel 0 stored as -2048 only if BZERO stays 2048.
            await fitsService.CreateAndSaveFitsFile(loaded, savedAgainFile, false, true, 2);

            using (var stream = File.OpenRead(savedAgainFile))
            {
                var hdu = new nom.tam.fits.Fits(stream).ReadHDU();
                // BZERO is read from the new file rather than assumed, so the test accepts any
                // offset as long as stored value plus offset gives back each original pixel.
                var bzero = hdu.Header.GetIntValue("BZERO");
                var rows = (Array)hdu.Data.DataArray;
                Assert.Equal(pixels, rows.Cast<Array>().SelectMany(row => row.Cast<object>()).Select(v => Convert.ToInt32(v) + bzero).ToArray());
            }
        }

        /// <summary>
        /// FitsService.LoadFitsFile reports errors through IExceptionHandlingService.HandleException, whose
        /// signature names System.Windows.Window; the runtime cannot compile it where WPF is missing (NOTES.md),
        /// so the tests that load FITS files through it run only where WPF loads.
        /// </summary>
        public sealed class FactNeedingWpfAttribute : FactAttribute
        {
            /// <summary>
            /// The attribute's constructor runs when xUnit discovers the test. Setting Skip there
            /// makes xUnit report the test as skipped instead of running it and failing.
            /// </summary>
            public FactNeedingWpfAttribute()
            {
                try
                {
                    // Any exception from the load, not only a missing-file one, marks the test as
                    // skipped.
                    System.Reflection.Assembly.Load("PresentationFramework, Version=10.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                }
                catch (Exception)
                {
                    Skip = "Needs WPF (PresentationFramework): FitsService.LoadFitsFile names System.Windows.Window through IExceptionHandlingService.";
                }
            }
        }

        [FactNeedingWpf]
        public async Task FitsFileSavedAndLoadedKeepsPixelsAndHeaderValues()
        {
            var fitsService = new FitsService(new EventAggregator(), new AstroCalcService(), null);
            var original = CreateTestImage(40, 30);
            var fileName = Path.Combine(_folder, "image.fits");

            await fitsService.CreateAndSaveFitsFile(original, fileName, false, false, 1);
            // A round trip through the service's own writer and loader, so both sides must agree
            // on every card checked below.
            var loaded = await fitsService.LoadFitsFile(fileName, true, 2);

            Assert.Equal(original.ImageData, loaded.ImageData);
            Assert.Equal(16, loaded.BitsPerPixel);
            Assert.Equal(40, loaded.ImageWidth);
            Assert.Equal(30, loaded.ImageHeight);
            Assert.Equal(3.75f, loaded.PixelWidth);
            // Compared to three decimals, because 2.9f has no exact binary form and may not come
            // back bit-for-bit after passing through the header.
            Assert.Equal(2.9f, loaded.PixelHeight, 3);
            Assert.Equal(12.5, loaded.ExposureTime);
            Assert.Equal("TestCam", loaded.CameraName);
            Assert.Equal(CameraSensorType.Monochrome, loaded.CameraSensorType);
            Assert.Equal("Sky", loaded.ObservedObject);
            Assert.Equal("SyvoMex", loaded.Creator);
            Assert.Equal("2024-03-20T03:06:00", loaded.UtcObservationDateTime);
            Assert.Equal("2024-03-20T04:06:00", loaded.ObservationDateTime);
            Assert.Equal(48.5, loaded.SiteLatitude);
            Assert.Equal(11.25, loaded.SiteLongitude);
            Assert.Equal(120, loaded.Gain);
            Assert.Equal(-10.5, loaded.CameraTemperature);
            Assert.Equal(123.4, loaded.ImageCentreRa);
            Assert.Equal(45.6, loaded.ImageCentreDec);
            Assert.True(loaded.HasReachedMaxExposureTime);
            Assert.Equal("MARKER", loaded.ImageMarkerString);
            Assert.Equal("Home", loaded.AdditionalData["SITENAME"]);
            // The key comes back as the full name CloudBaseAlt, longer than a FITS keyword, so the
            // loader must map cards back to the names of the extra values.
            Assert.Equal("2400", loaded.AdditionalData["CloudBaseAlt"]);
            Assert.Equal(1.5, loaded.ImageObservingConditions.Temperature);
            Assert.Equal(81, loaded.ImageObservingConditions.Humidity);
            Assert.Equal("clear sky", loaded.ImageObservingConditions.Weather);
            // Readings that were not written come back as "not set", not as 0
            Assert.Null(loaded.ImageObservingConditions.SkyQuality);
            Assert.Null(loaded.ImageObservingConditions.AveragePeriod);
            // Only requires that a sunrise time is present after loading.
            Assert.NotNull(loaded.SunriseDateTime);
        }

        [FactNeedingWpf]
        public async Task OculusBatchFixRewritesFilesUnderThePrefixAndUtcDateName()
        {
            var fitsService = new FitsService(new EventAggregator(), new AstroCalcService(), null);
            var originalFile = Path.Combine(_folder, "oculus_0001.fit");
            await fitsService.CreateAndSaveFitsFile(CreateTestImage(8, 6), originalFile, false, false, 1);

            // The returned count is the number of files rewritten; here the folder holds one file.
            var count = await fitsService.BatchFixOriginalOculusSoftwareImageFiles(_folder, false, true, "Oculus");

            Assert.Equal(1, count);
            Assert.False(File.Exists(originalFile));
            // The expected name is the prefix, a hyphen and DATE-OBS 2024-03-20T03:06:00 with
            // colons turned into hyphens, plus milliseconds 000 and Z; the old name must be gone.
            var fixedFile = Path.Combine(_folder, "Oculus-2024-03-20T03-06-00-000Z.fit");
            Assert.True(File.Exists(fixedFile));
            var loaded = await fitsService.LoadFitsFile(fixedFile, false, 1);
            Assert.Equal(CreateTestImage(8, 6).ImageData, loaded.ImageData);
        }

        // ----- FtpService -----

        private static int GetFreePort()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped at once,
            // so the port is free again for the caller, though nothing reserves it until the
            // caller binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task FtpUploadPutsTheFileOnTheServer()
        {
            var serverFolder = Path.Combine(_folder, "ftproot");
            Directory.CreateDirectory(Path.Combine(serverFolder, "images"));
            var port = GetFreePort();

            // Local FTP server from Debian's python3-pyftpdlib (anonymous user with write access)
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d \"{serverFolder}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            try
            {
                // Polls up to 100 times at 100 ms, about ten seconds, until a TCP connection
                // succeeds. If it never does, the loop just ends and the upload below fails.
                for (var i = 0; i < 100; i++)
                {
                    try
                    {
                        // The break leaves both the using, which disposes the probe client, and
                        // the loop once the server accepts connections.
                        using (new TcpClient("127.0.0.1", port)) break;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }

                var content = Encoding.ASCII.GetBytes("latest image content");
                var localFile = Path.Combine(_folder, "upload.jpg");
                File.WriteAllBytes(localFile, content);
                var ftpService = new FtpService(new EventAggregator());

                // The first upload uses the local-path overload and the second the stream
                // overload, so both entry points write to the same remote name.
                var result = await ftpService.TransferFileFtp(localFile, "latest.jpg", "127.0.0.1", false, port, "images", "anonymous", "test@example.org", 10, false, false);
                // A second upload replaces the file
                var result2 = await ftpService.TransferFileFtp(new MemoryStream(content), "latest.jpg", "127.0.0.1", false, port, "images", "anonymous", "test@example.org", 10, false, false);

                Assert.True(result);
                Assert.True(result2);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(serverFolder, "images", "latest.jpg")));
                // Together with the content check, this requires that no file with a leading
                // underscore remains in the folder once the uploads return true.
                Assert.False(File.Exists(Path.Combine(serverFolder, "images", "_latest.jpg")));
            }
            finally
            {
                // Runs in finally, so the Python process never outlives the test, even when an
                // assertion or the upload throws.
                server.Kill();
                server.WaitForExit();
            }
        }

        /// <summary>A failed upload is logged and handed on to the caller, which reports it and goes on.</summary>
        [Fact]
        public async Task FtpUploadToAStoppedServerIsLoggedAndHandedOn()
        {
            var events = new EventAggregator();
            var messages = new List<string>();
            // Only the first element of each logged tuple, the message text, is collected.
            events.GetEvent<LogMessageEvent>().Subscribe(m => messages.Add(m.Item1));
            var ftpService = new FtpService(events);

            // A fresh free port has no listener, so the connection is refused. The test requires
            // both that the exception reaches the caller and that a message starting "Ftp
            // exception:" was logged first.
            await Assert.ThrowsAnyAsync<Exception>(() => ftpService.TransferFileFtp(new MemoryStream(new byte[] { 1 }), "latest.jpg", "127.0.0.1", false, GetFreePort(),
                "images", "anonymous", "test@example.org", 10, false, false));
            Assert.Contains(messages, m => m.StartsWith("Ftp exception:"));
        }

        // ----- OpenWeatherMap -----

        [Fact]
        public async Task OpenWeatherMapSourceReadsTheReplyOfTheApi()
        {
            var port = GetFreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            string requestedUrl = null;
            // The server task answers exactly one request. It records its path and query, then
            // replies with a fixed OpenWeatherMap-style JSON body.
            var serverTask = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                requestedUrl = context.Request.Url.PathAndQuery;
                var reply = Encoding.UTF8.GetBytes(
                    "{\"coord\":{\"lon\":11.25,\"lat\":48.5},\"weather\":[{\"id\":803,\"main\":\"Clouds\",\"description\":\"broken clouds\",\"icon\":\"04n\"}]," +
                    "\"base\":\"stations\",\"main\":{\"temp\":12.0,\"pressure\":1012,\"humidity\":76,\"temp_min\":11.0,\"temp_max\":13.0}," +
                    "\"visibility\":10000,\"wind\":{\"speed\":4.1,\"deg\":250},\"clouds\":{\"all\":75},\"dt\":1710900000," +
                    "\"sys\":{\"type\":1,\"id\":1,\"country\":\"DE\",\"sunrise\":1710911000,\"sunset\":1710955000},\"id\":1,\"name\":\"Test\",\"cod\":200}");
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = reply.Length;
                await context.Response.OutputStream.WriteAsync(reply, 0, reply.Length);
                context.Response.Close();
            });

            try
            {
                // The API URL is passed in, so the source queries the local listener instead of
                // the public service.
                var source = new OpenWeatherMapObservingConditionsSource($"http://localhost:{port}/data/2.5/weather", "KEY123", new AstroCalcService());
                var conditions = await source.GetObservationConditionsEntityFromOpenWeatherMap(48.5, 11.25);
                // Awaited after the call, so requestedUrl is set before the assertion reads it,
                // and any error in the server task surfaces here.
                await serverTask;

                // Coordinates, key and units=metric must appear in this exact order; metric units
                // put temperatures in °C.
                Assert.Equal("/data/2.5/weather?lat=48.5&lon=11.25&appid=KEY123&units=metric", requestedUrl);
                Assert.Equal(12.0, conditions.Temperature);
                Assert.Equal(1012, conditions.Pressure);
                Assert.Equal(76, conditions.Humidity);
                Assert.Equal(75, conditions.CloudCover);
                Assert.Equal(4.1, conditions.WindSpeed);
                Assert.Equal(250, conditions.WindDirection);
                Assert.Equal("broken clouds", conditions.Weather);
                // The reply holds no dew point, so 7.9 is derived from 12.0 °C and 76 %. The
                // Magnus form with 17.62 and 243.12 gives 243.12*0.5544/(17.62-0.5544) ≈ 7.898,
                // and an exact match needs the result rounded to one decimal.
                Assert.Equal(7.9, conditions.DewPoint);
            }
            finally
            {
                // Stopping in finally releases the listener's prefix even when an assertion fails.
                listener.Stop();
            }
        }

        // ----- AstroCalcService -----

        private static SolarSystemObjectEntity Find(List<SolarSystemObjectEntity> objects, string name) => objects.Single(o => o.Name == name);

        [Fact]
        public void SunPositionAtJ2000()
        {
            // With true, the result holds exactly the Sun and the Moon, in that order; with false,
            // as in the Venus test, it holds planets.
            var objects = new AstroCalcService().GetSolarSystemObjectsForUtcDateTime(new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc), true);

            // Sun at J2000.0: RA 18h45.2m (281.3°), Dec -23.0°
            var sun = Find(objects, "Sun");
            // A tolerance of ±0.3° around the reference position, tighter than the one-degree
            // window used for the Moon and Venus.
            Assert.InRange(sun.RaDecimalDegrees, 281.3 - 0.3, 281.3 + 0.3);
            Assert.InRange(sun.DecDecimalDegrees, -23.03 - 0.3, -23.03 + 0.3);
            Assert.Equal(new[] { "Sun", "Moon" }, objects.Select(o => o.Name));
        }

        [Fact]
        public void MoonPositionOnTheTextbookDate()
        {
            // 1992 April 12, 0h: the Moon at RA 134.688°, Dec +13.768° (geocentric, apparent)
            var moon = Find(new AstroCalcService().GetSolarSystemObjectsForUtcDateTime(new DateTime(1992, 4, 12, 0, 0, 0, DateTimeKind.Utc), true), "Moon");

            // The Moon moves about half a degree per hour, so a one-degree window allows for small
            // timing and model differences.
            Assert.InRange(moon.RaDecimalDegrees, 134.688 - 1, 134.688 + 1);
            Assert.InRange(moon.DecDecimalDegrees, 13.768 - 1, 13.768 + 1);
        }

        [Fact]
        public void PlanetPositionOnTheTextbookDate()
        {
            // 1992 December 20, 0h: Venus at RA 21h04m41s (316.17°), Dec -18°53' (-18.89°)
            var objects = new AstroCalcService().GetSolarSystemObjectsForUtcDateTime(new DateTime(1992, 12, 20, 0, 0, 0, DateTimeKind.Utc), false);
            var venus = Find(objects, "Venus");

            Assert.InRange(venus.RaDecimalDegrees, 316.17 - 1, 316.17 + 1);
            Assert.InRange(venus.DecDecimalDegrees, -18.89 - 1, -18.89 + 1);
            Assert.Contains(objects, o => o.Name == "Jupiter");
            // Positions are geocentric, so Earth itself must not appear in the list.
            Assert.DoesNotContain(objects, o => o.Name == "Earth");
        }

        // ----- TriggerService -----

        private class FixedObservingConditions : IObservingConditionsService
        {
            /// <summary>
            /// The stub returns the same entity on every call, so each trigger evaluation sees
            /// fixed readings.
            /// </summary>
            private readonly ObservingConditionsEntity _conditions;
            public FixedObservingConditions(ObservingConditionsEntity conditions) { _conditions = conditions; }
            public ObservingConditionsEntity GetCurrentObservingConditions() => _conditions;
        }

        /// <summary>
        /// TriggerService needs a SettingsEntity to be constructed, which cannot be loaded here (see NOTES.md),
        /// so the service is set up with only the parts that the evaluation of one trigger uses.
        /// </summary>
        private static TriggerService CreateTriggerService(ObservingConditionsEntity conditions, out Dictionary<string, string> extractedValues)
        {
            // The constructor never runs, so every field starts null or default. Only the four
            // fields set below hold values, and any other field the evaluation touches would still
            // be null.
            var service = (TriggerService)RuntimeHelpers.GetUninitializedObject(typeof(TriggerService));
            extractedValues = new Dictionary<string, string>();
            // Fields are looked up by name as private instance fields. If a name does not match,
            // GetField returns null and SetValue throws, so a renamed field fails the test here,
            // during setup.
            void Set(string field, object value) => typeof(TriggerService).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, value);
            Set("eventAggregator", new EventAggregator());
            Set("observingConditionsService", new FixedObservingConditions(conditions));
            // The same dictionary instance is handed out through the out parameter, so values the
            // trigger action extracts are visible to the test.
            Set("currentTriggerActionExtractedValues", extractedValues);
            Set("lastOpenImageFileLock", new object());
            return service;
        }

        private static void Evaluate(TriggerService service, TriggerEntity trigger)
        {
            try
            {
                typeof(TriggerService).GetMethod("EvaluateTriggerCondition", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { trigger });
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps exceptions from the invoked method in
                // TargetInvocationException; rethrowing the inner one lets tests see the real
                // error type.
                throw e.InnerException;
            }
        }

        [Fact]
        public void TriggerExpressionOverObservingConditionsRunsItsAction()
        {
            // Temperature 2.5 is below 5 and humidity 91 is above 90, so the expression is true.
            var conditions = new ObservingConditionsEntity { Temperature = 2.5, Humidity = 91 };
            var service = CreateTriggerService(conditions, out var extractedValues);
            var valuesFile = Path.Combine(_folder, "values.txt");
            // The file holds one "name = value" line and one line without that form; the trigger
            // must still run and yield CloudBase as "420", without the spaces around it.
            File.WriteAllLines(valuesFile, new[] { "CloudBase = 420", "not a value line" });
            var trigger = new TriggerEntity
            {
                TriggerName = "Fog",
                TriggerExpression = "[Temperature] < 5 && [Humidity] > 90",
                // The prefix is recognised in any case
                TriggerActionFileName = "ReadFile:" + valuesFile
            };

            Evaluate(service, trigger);

            // The evaluation records the true result on the trigger itself.
            Assert.True(trigger.LastTriggerStatus);
            Assert.Equal("420", extractedValues["CloudBase"]);
        }
    }
}
