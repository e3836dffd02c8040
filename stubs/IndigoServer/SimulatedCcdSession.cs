/*
 * Stands in for the CCD driver of an INDIGO server, for one client connection: defines CONNECTION
 * and INFO, and once connected the CCD properties (CCD_INFO, CCD_MODE, CCD_EXPOSURE,
 * CCD_ABORT_EXPOSURE, CCD_FRAME_TYPE, CCD_GAIN, CCD_BIN, CCD_FRAME, CCD_IMAGE_FORMAT, CCD_IMAGE,
 * CCD_COOLER, CCD_TEMPERATURE, CCD_COOLER_POWER). An exposure waits its time and then sends a
 * synthetic RAW image of the frame (sensor pixels, 640x480 at most) divided by the binning (sky
 * gradient plus a few stars, brighter with exposure and gain) as a BLOB URL.
 * The cooler reaches its set point at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IndigoServer
{
    internal sealed class SimulatedCcdSession
    {
        private const int SensorWidth = IndigoServerStandIn.SensorWidth;
        private const int SensorHeight = IndigoServerStandIn.SensorHeight;
        private const double AmbientTemperature = 20;

        private sealed class SimProperty
        {
            public string Kind;
            public string Name;
            public string Group;
            public string Perm = "rw";
            public string Rule;
            public string State = "Ok";
            public bool CcdOnly = true;
            public List<JObject> Items = new List<JObject>();

            public JObject Item(string name) => Items.First(i => (string)i["name"] == name);
        }

        /// <summary>
        /// The UTF-8 text that has arrived: StreamReader, once its own buffer is handed on, waits for more
        /// bytes, so a message at the end of a burst from the client would wait for the client's next one.
        /// </summary>
        private sealed class ArrivedTextReader : TextReader
        {
            private readonly Stream stream;
            private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
            private readonly byte[] bytes = new byte[4096];

            public ArrivedTextReader(Stream stream) => this.stream = stream;

            public override int Read(char[] buffer, int index, int count)
            {
                int chars = 0, read;
                while (chars == 0 && (read = stream.Read(bytes, 0, Math.Min(bytes.Length, count))) > 0)
                    chars = decoder.GetChars(bytes, 0, read, buffer, index);
                return chars;
            }
        }

        private readonly IndigoServerStandIn server;
        private readonly Stream stream;
        /// <summary>One message or exposure end at a time, and one write at a time.</summary>
        private readonly object writeLock = new object();
        private readonly List<SimProperty> properties = new List<SimProperty>();
        private bool connected;
        private CancellationTokenSource exposure;

        public SimulatedCcdSession(IndigoServerStandIn server, Stream stream)
        {
            this.server = server;
            this.stream = stream;

            Add("Switch", "CONNECTION", "Main", rule: "OneOfMany", ccdOnly: false).Items.AddRange(new[] { SwitchItem("CONNECTED", "Connected", false), SwitchItem("DISCONNECTED", "Disconnected", true) });
            Add("Text", "INFO", "Main", perm: "ro", ccdOnly: false).Items.AddRange(new[]
            {
                TextItem("DEVICE_NAME", "Name", IndigoServerStandIn.DeviceName), TextItem("DEVICE_VERSION", "Version", "1.0"),
                TextItem("DEVICE_INTERFACE", "Interface", "2"), TextItem("DEVICE_SERIAL_NUMBER", "Serial number", "SIM-0001")
            });
            Add("Number", "CCD_INFO", "Camera", perm: "ro").Items.AddRange(new[]
            {
                NumberItem("WIDTH", SensorWidth, 0, 100000), NumberItem("HEIGHT", SensorHeight, 0, 100000),
                NumberItem("PIXEL_WIDTH", 3.75, 0, 100), NumberItem("PIXEL_HEIGHT", 3.75, 0, 100), NumberItem("BITS_PER_PIXEL", 16, 0, 64)
            });
            Add("Switch", "CCD_MODE", "Camera", rule: "OneOfMany").Items.AddRange(new[] { SwitchItem("RAW_8", $"RAW 8 {SensorWidth}x{SensorHeight}", false), SwitchItem("RAW_16", $"RAW 16 {SensorWidth}x{SensorHeight}", true) });
            Add("Number", "CCD_EXPOSURE", "Camera").Items.Add(NumberItem("EXPOSURE", 0, 0, 3600));
            Add("Switch", "CCD_ABORT_EXPOSURE", "Camera", rule: "AtMostOne").Items.Add(SwitchItem("ABORT_EXPOSURE", "Abort", false));
            Add("Switch", "CCD_FRAME_TYPE", "Camera", rule: "OneOfMany").Items.AddRange(new[] { SwitchItem("LIGHT", "Light", true), SwitchItem("DARK", "Dark", false) });
            Add("Number", "CCD_GAIN", "Camera").Items.Add(NumberItem("GAIN", 50, 0, 100));
            Add("Number", "CCD_BIN", "Camera").Items.AddRange(new[] { NumberItem("HORIZONTAL", 1, 1, 4), NumberItem("VERTICAL", 1, 1, 4) });
            Add("Number", "CCD_FRAME", "Camera").Items.AddRange(new[]
            {
                NumberItem("X", 0, 0, SensorWidth), NumberItem("Y", 0, 0, SensorHeight), NumberItem("WIDTH", SensorWidth, 0, SensorWidth), NumberItem("HEIGHT", SensorHeight, 0, SensorHeight)
            });
            Add("Switch", "CCD_IMAGE_FORMAT", "Image", rule: "OneOfMany").Items.Add(SwitchItem("RAW", "Raw data", true));
            Add("BLOB", "CCD_IMAGE", "Image", perm: "ro").Items.Add(new JObject { ["name"] = "IMAGE", ["label"] = "Image" });
            Add("Switch", "CCD_COOLER", "Cooler", rule: "OneOfMany").Items.AddRange(new[] { SwitchItem("ON", "On", false), SwitchItem("OFF", "Off", true) });
            Add("Number", "CCD_TEMPERATURE", "Cooler").Items.Add(NumberItem("TEMPERATURE", AmbientTemperature, -50, 50, AmbientTemperature));
            Add("Number", "CCD_COOLER_POWER", "Cooler", perm: "ro").Items.Add(NumberItem("POWER", 0, 0, 100));
        }

        private SimProperty Add(string kind, string name, string group, string perm = "rw", string rule = null, bool ccdOnly = true)
        {
            var property = new SimProperty { Kind = kind, Name = name, Group = group, Perm = perm, Rule = rule, CcdOnly = ccdOnly };
            properties.Add(property);
            return property;
        }

        private static JObject SwitchItem(string name, string label, bool value) => new JObject { ["name"] = name, ["label"] = label, ["value"] = value };
        private static JObject TextItem(string name, string label, string value) => new JObject { ["name"] = name, ["label"] = label, ["value"] = value };
        private static JObject NumberItem(string name, double value, double min, double max, double? target = null)
        {
            var item = new JObject { ["name"] = name, ["label"] = name, ["min"] = min, ["max"] = max, ["step"] = 0, ["format"] = "%g", ["value"] = value };
            if (target.HasValue)
                item["target"] = target.Value;
            return item;
        }

        private SimProperty Get(string name) => properties.FirstOrDefault(p => p.Name == name);

        public void Run()
        {
            using (var reader = new JsonTextReader(new ArrivedTextReader(stream)) { SupportMultipleContent = true, DateParseHandling = DateParseHandling.None })
            {
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.StartObject)
                        continue;
                    foreach (JProperty message in JObject.Load(reader).Properties())
                    {
                        if (message.Value is JObject body)
                        {
                            lock (writeLock)
                                Handle(message.Name, body);
                        }
                    }
                }
            }
            exposure?.Cancel();
        }

        private void Handle(string kind, JObject body)
        {
            if (kind == "getProperties")
            {
                // getProperties here ignores any device or property name in the request and
                // defines every property visible in the current connection state, unlike an INDIGO
                // server, which defines only the properties that match the device and name the
                // client gives.
                foreach (SimProperty property in properties.Where(p => connected || !p.CcdOnly))
                    Define(property);
                return;
            }
            if (!kind.StartsWith("new") || (string)body["device"] != IndigoServerStandIn.DeviceName)
                return;
            SimProperty changed = Get((string)body["name"]);
            // A new...Vector for a property marked ro, such as CCD_INFO or CCD_IMAGE, is taken
            // here like any other and its item values are overwritten and echoed, unlike an INDIGO
            // driver, which ignores changes to read-only properties.
            if (changed == null || (changed.CcdOnly && !connected))
                return;

            foreach (JObject item in body["items"].OfType<JObject>())
            {
                JObject own = changed.Items.FirstOrDefault(i => (string)i["name"] == (string)item["name"]);
                if (own == null)
                    continue;
                if (changed.Rule == "OneOfMany" && (bool)item["value"])
                    changed.Items.ForEach(i => i["value"] = false);
                own["value"] = item["value"];
                if (own["target"] != null)
                    own["target"] = item["value"];
            }

            switch (changed.Name)
            {
                case "CONNECTION":
                    bool connect = (bool)changed.Item("CONNECTED")["value"];
                    if (connect && !connected)
                    {
                        connected = true;
                        Set(changed);
                        foreach (SimProperty property in properties.Where(p => p.CcdOnly))
                            Define(property);
                    }
                    else if (!connect && connected)
                    {
                        connected = false;
                        exposure?.Cancel();
                        foreach (SimProperty property in properties.Where(p => p.CcdOnly))
                            Send(new JObject { ["deleteProperty"] = new JObject { ["device"] = IndigoServerStandIn.DeviceName, ["name"] = property.Name } });
                        Set(changed);
                    }
                    else
                        Set(changed);
                    break;
                case "CCD_EXPOSURE":
                    StartExposure((double)changed.Item("EXPOSURE")["value"]);
                    break;
                case "CCD_ABORT_EXPOSURE":
                    exposure?.Cancel();
                    changed.Item("ABORT_EXPOSURE")["value"] = false;
                    Set(changed);
                    break;
                case "CCD_MODE":
                    Set(changed);
                    SimProperty info = Get("CCD_INFO");
                    info.Item("BITS_PER_PIXEL")["value"] = (bool)changed.Item("RAW_8")["value"] ? 8 : 16;
                    Set(info);
                    break;
                case "CCD_COOLER":
                case "CCD_TEMPERATURE":
                    bool coolerOn = (bool)Get("CCD_COOLER").Item("ON")["value"];
                    JObject temperature = Get("CCD_TEMPERATURE").Item("TEMPERATURE");
                    temperature["value"] = coolerOn ? (double)temperature["target"] : AmbientTemperature;
                    Get("CCD_COOLER_POWER").Item("POWER")["value"] = coolerOn ? 50 : 0;
                    Set(Get("CCD_COOLER"));
                    Set(Get("CCD_TEMPERATURE"));
                    Set(Get("CCD_COOLER_POWER"));
                    break;
                default:
                    Set(changed);
                    break;
            }
        }

        private void StartExposure(double seconds)
        {
            SimProperty exposureProperty = Get("CCD_EXPOSURE");
            SimProperty image = Get("CCD_IMAGE");
            exposureProperty.State = "Busy";
            image.State = "Busy";
            Set(exposureProperty);
            Set(image);

            exposure?.Cancel();
            var cancel = exposure = new CancellationTokenSource();
            bool dark = (bool)Get("CCD_FRAME_TYPE").Item("DARK")["value"];
            bool eightBit = (bool)Get("CCD_MODE").Item("RAW_8")["value"];
            double gain = (double)Get("CCD_GAIN").Item("GAIN")["value"];
            int width = (int)(double)Get("CCD_FRAME").Item("WIDTH")["value"] / (int)(double)Get("CCD_BIN").Item("HORIZONTAL")["value"];
            int height = (int)(double)Get("CCD_FRAME").Item("HEIGHT")["value"] / (int)(double)Get("CCD_BIN").Item("VERTICAL")["value"];
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds), cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    lock (writeLock)
                    {
                        exposureProperty.State = "Alert";
                        image.State = "Alert";
                        Set(exposureProperty, "Exposure aborted");
                        Set(image);
                    }
                    return;
                }
                byte[] raw = SyntheticImage(width, height, eightBit, dark ? 0 : seconds * (1 + gain / 10));
                lock (writeLock)
                {
                    JObject item = image.Item("IMAGE");
                    item["value"] = server.StoreBlob(raw);
                    item["format"] = ".raw";
                    item["size"] = raw.Length;
                    image.State = "Ok";
                    Set(image);
                    exposureProperty.Item("EXPOSURE")["value"] = 0;
                    exposureProperty.State = "Ok";
                    Set(exposureProperty);
                }
            });
        }

        /// <summary>
        /// INDIGO RAW image: "RAW1" (8-bit) or "RAW2" (16-bit little-endian), width, height, pixels.
        /// Dark level 100 (16-bit), a sky rising towards the centre and a few stars, scaled by light.
        /// </summary>
        private static byte[] SyntheticImage(int width, int height, bool eightBit, double light)
        {
            int bytesPerPixel = eightBit ? 1 : 2;
            var raw = new byte[12 + width * height * bytesPerPixel];
            Encoding.ASCII.GetBytes(eightBit ? "RAW1" : "RAW2").CopyTo(raw, 0);
            BitConverter.GetBytes(width).CopyTo(raw, 4);
            BitConverter.GetBytes(height).CopyTo(raw, 8);
            var random = new Random(1);
            var stars = Enumerable.Range(0, 20).Select(_ => (X: random.Next(width), Y: random.Next(height))).ToList();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double dx = (x - width / 2.0) / width, dy = (y - height / 2.0) / height;
                    double sky = 2000 * (1 - dx * dx - dy * dy);
                    if (stars.Any(s => Math.Abs(s.X - x) <= 1 && Math.Abs(s.Y - y) <= 1))
                        sky += 20000;
                    int value = (int)Math.Min(65535, 100 + (x + y) % 7 + sky * light);
                    int offset = 12 + (y * width + x) * bytesPerPixel;
                    if (eightBit)
                        raw[offset] = (byte)(value >> 8);
                    else
                    {
                        raw[offset] = (byte)value;
                        raw[offset + 1] = (byte)(value >> 8);
                    }
                }
            }
            return raw;
        }

        private void Define(SimProperty property)
        {
            var body = new JObject
            {
                ["version"] = 512, ["device"] = IndigoServerStandIn.DeviceName, ["name"] = property.Name, ["group"] = property.Group,
                ["label"] = property.Name, ["perm"] = property.Perm, ["state"] = property.State
            };
            if (property.Rule != null)
                body["rule"] = property.Rule;
            body["items"] = new JArray(property.Items.Select(i => i.DeepClone()));
            Send(new JObject { ["def" + property.Kind + "Vector"] = body });
        }

        private void Set(SimProperty property, string message = null)
        {
            var body = new JObject { ["device"] = IndigoServerStandIn.DeviceName, ["name"] = property.Name, ["state"] = property.State };
            if (message != null)
                body["message"] = message;
            body["items"] = new JArray(property.Items.Select(i => i.DeepClone()));
            Send(new JObject { ["set" + property.Kind + "Vector"] = body });
        }

        private void Send(JObject message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            lock (writeLock)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }
    }
}
